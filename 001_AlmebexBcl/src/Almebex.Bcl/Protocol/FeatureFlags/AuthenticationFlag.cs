/*
 * Offers the HMAC authentication choices and an explicit no-authentication choice as feature
 * flags, each property returning a fresh instance identified by its text code. Because instances
 * are never shared, callers compare them with == or Equals, which match on the code bytes rather
 * than on reference.
 */
namespace Almebex.Bcl.Protocol.FeatureFlags
{
    public class AuthenticationFlag : FeatureFlag
    {
        public static AuthenticationFlag HmacSha256
        {
            get
            {
                return new AuthenticationFlag(
                    "Authentication",
                    "HMAC SHA-256",
                    "HMAC authentication with SHA-256.",
                    "AUT-SHA256"
                );
            }
        }

        public static AuthenticationFlag HmacSha1
        {
            get
            {
                return new AuthenticationFlag(
                    "Authentication",
                    "HMAC SHA-1",
                    "HMAC authentication with SHA1.",
                    "AUT-SHA1"
                );
            }
        }

        /// <summary>
        /// Even the no-authentication choice carries a non-empty code, since the base constructor
        /// rejects an empty one.
        /// </summary>
        public static AuthenticationFlag None
        {
            get
            {
                return new AuthenticationFlag(
                    "Authentication",
                    "No authentication",
                    "No authentication.",
                    "AUT-NO"
                );
            }
        }

        /// <summary>
        /// Keeps the given bytes as the code; ToString then shows them as Base64.
        /// </summary>
        protected AuthenticationFlag(string Category,
            string Name,
            string Description,
            byte[] Binary) : base(Category,
                Name,
                Description,
                Binary)
        {

        }

        protected AuthenticationFlag(string Category,
            string Name,
            string Description,
            string Binary) : base(Category,
                Name,
                Description,
                Binary)
        {

        }
    }
}

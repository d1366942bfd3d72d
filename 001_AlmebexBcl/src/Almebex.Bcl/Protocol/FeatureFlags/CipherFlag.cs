/*
 * Lists the symmetric protection choices as feature flags: encryption only, authentication only,
 * both, or neither. Each property returns a new instance on every read, and instances are compared
 * by their text codes.
 */
namespace Almebex.Bcl.Protocol.FeatureFlags
{
    public class CipherFlag : FeatureFlag
    {
        /// <summary>
        /// Equality ignores the subclass, so only the differing code prefix keeps this from
        /// matching EncryptionFlag.Aes256Cbc, which has the same name.
        /// </summary>
        public static CipherFlag Aes256Cbc
        {
            get
            {
                return new CipherFlag(
                    "Cipher",
                    "AES-256 CBC",
                    "AES encryption with 256 bit key, in CBC mode. Does not provide authentication.",
                    "CPH-AES256CBC"
                );
            }
        }

        public static CipherFlag HmacSha256
        {
            get
            {
                return new CipherFlag(
                    "Cipher",
                    "HMAC-SHA256",
                    "HMAC-SHA256 for authentication. Does not provide encryption.",
                    "CPH-HMACSHA256"
                );
            }
        }

        /// <summary>
        /// Its code begins with the code of Aes256Cbc, but equality compares whole byte sequences,
        /// lengths included, so the two flags never match.
        /// </summary>
        public static CipherFlag Aes256CbcHmacSha256
        {
            get
            {
                return new CipherFlag(
                    "Cipher",
                    "AES-256 CBC + HMAC-SHA256",
                    "AES encryption with 256 bit key, in CBC mode, combined with HMAC-SHA256 for authentication.",
                    "CPH-AES256CBC-HMACSHA256"
                );
            }
        }

        public static CipherFlag Aes256CtrHmacSha256
        {
            get
            {
                return new CipherFlag(
                    "Cipher",
                    "AES-256 CTR + HMAC-SHA256",
                    "AES encryption with 256 bit key, in CTR mode, combined with HMAC-SHA256 for authentication.",
                    "CPH-AES256CTR-HMACSHA256"
                );
            }
        }

        public static CipherFlag Aes128Gcm
        {
            get
            {
                return new CipherFlag(
                    "Cipher",
                    "AES-128 GCM",
                    "AES encryption with 128 bit key, in GCM mode, which also provides authentication.",
                    "CPH-AES128GCM"
                );
            }
        }

        /// <summary>
        /// Still needs a non-empty code, because the base constructor rejects empty ones.
        /// </summary>
        public static CipherFlag None
        {
            get
            {
                return new CipherFlag(
                    "Cipher",
                    "No cipher",
                    "No cryptographic function of any kind.",
                    "CPH-NO"
                );
            }
        }

        /// <summary>
        /// Keeps raw bytes as the code; ToString shows them as Base64.
        /// </summary>
        protected CipherFlag(string Category,
            string Name,
            string Description,
            byte[] Binary) : base(Category,
                Name,
                Description,
                Binary)
        {

        }

        /// <summary>
        /// The base class converts the string code to bytes and keeps it shown as text.
        /// </summary>
        protected CipherFlag(string Category,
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

using Almebex.Bcl.Protocol.FeatureFlags;

namespace Almebex.Bcl.Protocol.FeatureFlags
{
    /// <summary>
    /// A flag specifying a hash algorithm.
    /// </summary>
    public class HashFlag : FeatureFlag
    {
        /// <summary>
        /// Create a new <see cref="HashFlag"/> that indicates no hash algorithm for the current operation should be used.
        /// </summary>
        /// <returns>An <see cref="HashFlag"/> that indicates no hash algorithm is used.</returns>
        public static HashFlag None
        {
            // Each read builds a new instance, so two reads are never the same reference.
            get
            {
                // The four arguments are category, name, description and the binary form, passed
                // to the string overload of the base constructor.
                return new HashFlag("Hash", "None", "No hash algorithm is used.", "HASH-NO");
            }
        }

        /// <summary>
        /// Create a new <see cref="HashFlag"/> that indicates SHA-256 should be used as a hash algorithm for the current operation.
        /// </summary>
        /// <returns>An <see cref="HashFlag"/> that indicates SHA-256 is used as a hash algorithm.</returns>
        public static HashFlag Sha256
        {
            get
            {
                return new HashFlag("Hash", "SHA-256", "Secure Hash Algorithm 2, with 256 bit MAC.", "HASH-SHA256");
            }
        }

        /// <summary>
        /// Create a new <see cref="HashFlag"/> that indicates SHA-512 should be used as a hash algorithm for the current operation.
        /// </summary>
        /// <returns>An <see cref="HashFlag"/> that indicates SHA-512 is used as a hash algorithm.</returns>
        public static HashFlag Sha512
        {
            get
            {
                return new HashFlag("Hash", "SHA-512", "Secure Hash Algorithm 2, with 512 bit MAC.", "HASH-SHA512");
            }
        }

        /// <summary>
        /// Create a new <see cref="HashFlag"/> that indicates SHA-1 should be used as a hash algorithm for the current operation.
        /// </summary>
        /// <returns>An <see cref="HashFlag"/> that indicates SHA-1 is used as a hash algorithm.</returns>
        public static HashFlag Sha1
        {
            get
            {
                return new HashFlag("Hash", "SHA-1", "Secure Hash Algorithm 1.", "HASH-SHA1");
            }
        }

        #region Constructors

        /// <summary>
        /// Constructors are protected, so flags come only from the static properties here or from
        /// derived classes. The byte[] and string overloads differ only in how Binary is handed to
        /// the base.
        /// </summary>
        protected HashFlag(string Category, string Name, string Description, byte[] Binary) : base(Category, Name, Description, Binary)
        { }

        protected HashFlag(string Category, string Name, string Description, string Binary) : base(Category, Name, Description, Binary)
        { }

        #endregion
    }
}

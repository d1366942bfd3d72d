using Almebex.Bcl.Protocol.FeatureFlags;
using Almebex.Bcl.Dataflow;

namespace Almebex.Bcl.Protocol.FeatureFlags
{
    /// <summary>
    /// A flag specifying a password derivation algorithm.
    /// </summary>
    public class PasswordDerivationFlag : FeatureFlag
    {
        /// <summary>
        /// Create a flag that indicates that a PBKDF2 algorithm should be used for password derivation.
        /// </summary>
        public static PasswordDerivationFlag Pbkdf2
        {
            // Every read returns a new instance. Both algorithms share the category text, so only
            // the name, description and binary form tell them apart.
            get
            {
                return new PasswordDerivationFlag("Password derivation", "PBKDF2", "Password derivation using the PBKDF2 algorithm.", "PWD-PBKDF2");
            }
        }

        /// <summary>
        /// Create a flag that indicates that a Argon2 algorithm should be used for password derivation.
        /// </summary>
        public static PasswordDerivationFlag Argon2
        {
            get
            {
                return new PasswordDerivationFlag("Password derivation", "Argon2", "Password derivation using the Argon2 algorithm.", "PWD-ARGON2");
            }
        }

        #region Constructors
        /// <summary>
        /// Protected, so new derivation algorithms are added as static properties here or in a
        /// derived class.
        /// </summary>
        protected PasswordDerivationFlag(string Category, string Name, string Description, byte[] Binary) : base(Category, Name, Description, Binary)
        { }

        protected PasswordDerivationFlag(string Category, string Name, string Description, string Binary) : base(Category, Name, Description, Binary)
        { }

        #endregion
    }
}

/*
 * Lists encryption choices as feature flags; each property read returns a new instance identified
 * by its text code.
 */
namespace Almebex.Bcl.Protocol.FeatureFlags
{
    public class EncryptionFlag : FeatureFlag
    {
        /// <summary>
        /// Equality works across flag subclasses, so this distinct code is what keeps the flag from
        /// equaling CipherFlag.Aes256Cbc.
        /// </summary>
        public static EncryptionFlag Aes256Cbc
        {
            get
            {
                return new EncryptionFlag(
                    "Encryption",
                    "AES-256 CBC",
                    "AES encryption with 256 bit key, in CBC mode.",
                    "ENC-AES256CBC"
                );
            }
        }

        public static EncryptionFlag None
        {
            get
            {
                return new EncryptionFlag(
                    "Encryption",
                    "No encryption",
                    "No encryption.",
                    "ENC-NO"
                );
            }
        }

        protected EncryptionFlag(string Category,
            string Name,
            string Description,
            byte[] Binary) : base(Category,
                Name,
                Description,
                Binary)
        {

        }

        /// <summary>
        /// The base class converts the string code to bytes, and ToString still shows it as text.
        /// </summary>
        protected EncryptionFlag(string Category,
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

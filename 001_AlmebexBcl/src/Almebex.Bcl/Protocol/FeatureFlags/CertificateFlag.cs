/*
 * Lists the certificate formats as feature flags; every read of a property creates a new instance
 * whose identity for equality and hashing is its text code, not its name or description.
 */
namespace Almebex.Bcl.Protocol.FeatureFlags
{
    public class CertificateFlag : FeatureFlag
    {
        public static CertificateFlag Almebex
        {
            get
            {
                return new CertificateFlag(
                    "Certificate",
                    "Almebex Certificate",
                    "The simple Almebex certificate.",
                    "CER-ALMEBEX"
                );
            }
        }

        public static CertificateFlag X509
        {
            get
            {
                return new CertificateFlag(
                    "Certificate",
                    "X509",
                    "The ITU standard X509 certificate.",
                    "CER-X509"
                );
            }
        }

        /// <summary>
        /// Takes a raw byte code, which ToString renders as Base64 rather than text.
        /// </summary>
        protected CertificateFlag(string Category,
            string Name,
            string Description,
            byte[] Binary) : base(Category,
                Name,
                Description,
                Binary)
        {

        }

        /// <summary>
        /// Used by the properties; the base class converts the string to bytes and keeps it
        /// displayable as text.
        /// </summary>
        protected CertificateFlag(string Category,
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

/*
 * Offers external private-key sources as feature flags, with one entry, a PKCS11 smart-card
 * source, built afresh on each read and compared by its text code.
 */
namespace Almebex.Bcl.Protocol.FeatureFlags
{
    public class ExternalKeySourceFlag : FeatureFlag
    {
        public static ExternalKeySourceFlag PKCS11
        {
            get
            {
                return new ExternalKeySourceFlag(
                    "External key source",
                    "PKCS11",
                    "Private keys stored on smart cards that support PKCS11",
                    "EXK-PKCS11"
                );
            }
        }

        /// <summary>
        /// Stores a raw byte code, which ToString then shows as Base64.
        /// </summary>
        protected ExternalKeySourceFlag(string Category,
            string Name,
            string Description,
            byte[] Binary) : base(Category,
                Name,
                Description,
                Binary)
        {

        }

        /// <summary>
        /// The text code is converted through the base class.
        /// </summary>
        protected ExternalKeySourceFlag(string Category,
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

using System.Collections.Generic;
using System.Security.Cryptography;
using Almebex.Bcl.Protocol.FeatureFlags;
using Almebex.Bcl.Security.KeyDerivation.HKDF;
using Almebex.Bcl.Utility;

#nullable enable

namespace Almebex.Bcl.Security.KeyDerivation
{
    /// <summary>
    /// Represents a key deriver for HKDF as specified in RFC 5869.
    /// </summary>
    public class KeyDeriver
    {
        /// <summary>
        /// Gets the supported hash algorithms.
        /// </summary>
        /// <value>The supported hash algorithms.</value>
        public static List<HashFlag> SupportedHashAlgorithms
        { 
            get
            {
                // A new list is built on every call, so a caller changing it does not affect later
                // callers.
                return new List<HashFlag>
                {
                    HashFlag.Sha1,
                    HashFlag.Sha256,
                    HashFlag.Sha512
                };
            }
        }

        /// <summary>
        /// Gets the deriver.
        /// </summary>
        /// <value>The deriver.</value>
        protected Hkdf Deriver { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="KeyDeriver"/> class.
        /// </summary>
        /// <param name="HashType">The hash type.</param>
        /// <exception cref="System.ArgumentNullException">Thrown if the provided enum was null.</exception>
        public KeyDeriver(HashFlag HashType)
        {
            if (HashType == null)
            {
                throw new System.ArgumentNullException(nameof(HashType));
            }

            if (HashType == HashFlag.Sha256)
            {
                Deriver = new Hkdf((byte[] key) => new HMACSHA256(key));
            }
            else if (HashType == HashFlag.Sha512)
            {
                Deriver = new Hkdf((byte[] key) => new HMACSHA512(key));
            }
            else if (HashType == HashFlag.Sha1)
            {
                Deriver = new Hkdf((byte[] key) => new HMACSHA1(key));
            }
            else
            {
                // Only the three flags handled above are accepted. Keep this list in step with
                // SupportedHashAlgorithms.
                throw new System.NotSupportedException("Selected hash algorithm is not supported.");
            }
        }

        /// <summary>
        /// Creates the derived key.
        /// </summary>
        /// <param name="OutputLength">Length of the output.</param>
        /// <param name="KeyMaterial">The key material.</param>
        /// <param name="Salt">The salt.</param>
        /// <param name="AppInfo">The app information.</param>
        public virtual byte[] CreateKey(int OutputLength, byte[] KeyMaterial, byte[]? Salt, byte[] AppInfo)
        {
            byte[] result = Deriver.DeriveKey(Salt, KeyMaterial, AppInfo, OutputLength);
            // KeyMaterial is passed to Destroy only after derivation has read it. Callers must not
            // reuse that array after this call.
            KeyMaterial.Destroy();

            return result;
        }

        /// <summary>
        /// Creates the derived key.
        /// </summary>
        /// <param name="OutputLength">Length of the output.</param>
        /// <param name="KeyMaterial">The key material.</param>
        /// <param name="Salt">The salt.</param>
        /// <param name="AppInfo">The app information.</param>
        /// <param name="Password">Password to salt the key with.</param>
        public virtual byte[] CreateKey(int OutputLength, byte[] KeyMaterial, byte[] Salt, byte[] AppInfo, byte[] Password)
        {
            if (Salt == null)
            {
                throw new System.ArgumentNullException(nameof(Salt));
            }

            if (Password == null)
            {
                throw new System.ArgumentNullException(nameof(Password));
            }

            // Salt comes first and Password after it. The combined value is the HMAC key in the
            // extract step, so swapping the order changes every derived key.
            byte[] newSalt = ArrayUtilities.Concatenate(Salt, Password);
            // Password is destroyed before derivation runs. From here on, only newSalt carries it.
            Password.Destroy();

            byte[] result = Deriver.DeriveKey(newSalt, KeyMaterial, AppInfo, OutputLength);
            KeyMaterial.Destroy();
            // The combined salt also holds the password, so it is destroyed once derivation is
            // done.
            newSalt.Destroy();

            return result;
        }
    }
}

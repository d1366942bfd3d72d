using System;
using System.Security.Cryptography;
using Almebex.Bcl.Utility;

namespace Almebex.Bcl.Security.KeyDerivation.HKDF
{
    /// <summary>
    /// Represents an implementation of the HKDF key derivation function as defined in RFC 5869.
    /// </summary>
    public class Hkdf
    {
        /// <summary>
        /// Gets the function for creating the HMAC.
        /// </summary>
        /// <value>The HMAC creator.</value>
        protected Func<byte[], HMAC> HmacCreator { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Hkdf"/> class.
        /// </summary>
        /// <param name="HmacCreator">The HMAC creator.</param>
        /// <exception cref="ArgumentNullException">Thrown if the creator was null.</exception>
        public Hkdf(Func<byte[], HMAC> HmacCreator)
        {
            this.HmacCreator = HmacCreator ?? throw new ArgumentNullException(nameof(HmacCreator));
        }

        /// <summary>
        /// Extracts the key.
        /// </summary>
        /// <param name="Salt">The salt.</param>
        /// <param name="Key">The key material.</param>
        /// <exception cref="ArgumentNullException">Thrown if the provided salt or key was null.</exception>
        public byte[] Extract(byte[] Salt, byte[] Key)
        {
            if (Salt == null)
            {
                throw new ArgumentNullException(nameof(Salt));
            }

            if (Key == null)
            {
                throw new ArgumentNullException(nameof(Key));
            }

            // The salt is the HMAC key and the key material is the message, as in RFC 5869.
            using (HMAC creator = HmacCreator(Salt))
            {
                return creator.ComputeHash(Key);
            }
        }

        /// <summary>
        /// Expands the key.
        /// </summary>
        /// <param name="Key">The key to expand.</param>
        /// <param name="Info">The application specific information.</param>
        /// <param name="OutputLength">The desired output length.</param>
        /// <exception cref="ArgumentNullException">Thrown if the provided key or info was null.</exception>
        /// <exception cref="ArgumentException">Thrown if the output length was less than 1 or the output length was too big.</exception>
        public byte[] Expand(byte[] Key, byte[] Info, int OutputLength)
        {
            if (Key == null)
            {
                throw new ArgumentNullException(nameof(Key));
            }

            if (Info == null)
            {
                throw new ArgumentNullException(nameof(Info));
            }

            if (OutputLength < 1)
            {
                throw new ArgumentException("OutputLength must be positive.", nameof(OutputLength));
            }

            byte[] previousOutput = new byte[0];
            byte[] result = new byte[OutputLength];
            int transfered = OutputLength;

            using (HMAC creator = HmacCreator(Key))
            {
                // RFC 5869 caps the output at 255 blocks because the block counter is a single
                // byte. With SHA-512 that is 64 * 255 = 16320 bytes. Checking here, before the
                // loop, means the byte counter i never wraps past 255.
                if (OutputLength > (creator.HashSize / 8) * 255)
                {
                    throw new ArgumentException("OutputLength is too big.", nameof(OutputLength));
                }

                byte i = 1;

                while (transfered > 0)
                {
                    // Each block is HMAC(key, T(n-1) | info | counter). For the first block, T(0)
                    // is the empty array, so T(1) = HMAC(key, info | 0x01).
                    byte[] toHash = new byte[previousOutput.Length + Info.Length + 1];
                    Buffer.BlockCopy(previousOutput, 0, toHash, 0, previousOutput.Length);
                    Buffer.BlockCopy(Info, 0, toHash, previousOutput.Length, Info.Length);
                    toHash[toHash.Length - 1] = i;

                    previousOutput = creator.ComputeHash(toHash);

                    // Only the bytes still needed are copied. For 100 bytes with SHA-256 the
                    // copies are 32, 32, 32 and then 4.
                    Buffer.BlockCopy(previousOutput, 0, result, OutputLength - transfered, Math.Min(previousOutput.Length, transfered));
                    // This may go negative on the last block, which ends the loop.
                    transfered -= previousOutput.Length;

                    i++;
                }
            }

            return result;
        }

        /// <summary>
        /// Derives a key directly from key material.
        /// </summary>
        /// <param name="Salt">The salt.</param>
        /// <param name="Key">The key material.</param>
        /// <param name="Info">The application specific information.</param>
        /// <param name="OutputLength">The desired output length.</param>
        /// <exception cref="ArgumentNullException">Thrown if the provided key or info was null.</exception>
        /// <exception cref="ArgumentException">Thrown if the output length was less than 1 or the output length was too big.</exception>
        public byte[] DeriveKey(byte[] Salt, byte[] Key, byte[] Info, int OutputLength)
        {
            // The extract output (the PRK) becomes the HMAC key for the expand step.
            return Expand(Extract(Salt, Key), Info, OutputLength);
        }
    }
}

/*
 * Defines signature-algorithm feature flags that tie a hash flag to the length in bytes of the
 * signatures the algorithm produces. Each static property builds a new instance on every read, so
 * two reads give distinct objects that still compare equal through the base class's byte
 * comparison of their codes. The RSA entry fixes its size at 512 bytes, the length of a 4096-bit
 * modulus, while the ECDSA entries derive theirs from the named NIST curve through BouncyCastle's
 * curve table.
 */
using System;

using Org.BouncyCastle.Asn1.Nist;

namespace Almebex.Bcl.Protocol.FeatureFlags
{
    public class AsymmetricAuthenticationFlag : FeatureFlag
    {
        public static AsymmetricAuthenticationFlag Rsa4096PssSha256
        {
            get
            {
                return new AsymmetricAuthenticationFlag(
                    "Certificate Algorithm",
                    "RSA4096-PSS with SHA-256",
                    "4096 bit RSA authentication in PSS padding mode, with SHA-256 hashes.",
                    "CAL-RSA4096-PSS-SHA256",
                    HashFlag.Sha256,
                    512
                );
            }
        }

        public static AsymmetricAuthenticationFlag EcDsaSha256P521
        {
            get
            {
                return new AsymmetricAuthenticationFlag(
                    "Certificate Algorithm",
                    "ECDSA on P-521 with SHA-256",
                    "ECDSA on curve P-521, with SHA-256 hashes.",
                    "CAL-ECDSA-SHA256-P521",
                    HashFlag.Sha256,
                    GetNistEcCurveSignatureSize("P-521")
                );
            }
        }

        public static AsymmetricAuthenticationFlag EcDsaSha256P384
        {
            get
            {
                return new AsymmetricAuthenticationFlag(
                    "Certificate Algorithm",
                    "ECDSA on P-384 with SHA-256",
                    "ECDSA on curve P-384, with SHA-256 hashes.",
                    "CAL-ECDSA-SHA256-P384",
                    HashFlag.Sha256,
                    GetNistEcCurveSignatureSize("P-384")
                );
            }
        }

        /// <summary>
        /// Rounds the curve's field size in bits up to whole bytes and doubles it. For P-384 the
        /// field is 384 bits, which divides by 8, giving 48 * 2 = 96; for P-521, 521 % 8 is 1, so
        /// the result is (65 + 1) * 2 = 132.
        /// </summary>
        protected static int GetNistEcCurveSignatureSize(string Name)
        {
            var Params = NistNamedCurves.GetByName(Name);
            if (Params.Curve.FieldSize % 8 == 0)
            {
                return (Params.Curve.FieldSize / 8) * 2; //A Nist ec signature is two arrays of the size of the prime.
            }
            else
            {
                return ((Params.Curve.FieldSize / 8) + 1) * 2; //A Nist ec signature is two arrays of the size of the prime.
            }
        }

        /// <summary>
        /// Never null once constructed, because both constructors reject a null hash flag.
        /// </summary>
        public HashFlag HashAlgorithm { get; }

        /// <summary>
        /// Taken as given; neither constructor checks its range.
        /// </summary>
        public int SignatureSize { get; }

        protected AsymmetricAuthenticationFlag(string Category,
            string Name,
            string Description,
            byte[] Binary,
            HashFlag HashAlgorithm,
            int SignatureSize) : base(Category,
                Name,
                Description,
                Binary)
        {
            if (HashAlgorithm == null)
            {
                throw new ArgumentNullException(nameof(HashAlgorithm));
            }

            this.HashAlgorithm = HashAlgorithm;
            this.SignatureSize = SignatureSize;
        }

        /// <summary>
        /// The base class turns the text code into bytes and marks the flag, so ToString shows that
        /// text again.
        /// </summary>
        protected AsymmetricAuthenticationFlag(string Category,
            string Name,
            string Description,
            string Binary,
            HashFlag HashAlgorithm,
            int SignatureSize) : base(Category,
                Name,
                Description,
                Binary)
        {
            if (HashAlgorithm == null)
            {
                throw new ArgumentNullException(nameof(HashAlgorithm));
            }

            this.HashAlgorithm = HashAlgorithm;
            this.SignatureSize = SignatureSize;
        }
    }
}

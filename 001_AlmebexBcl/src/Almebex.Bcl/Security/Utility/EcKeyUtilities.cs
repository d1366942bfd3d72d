/*
 * Creates NIST P-curve keys for ECDSA or ECDH and converts such keys into BouncyCastle parameter
 * objects. Curves are accepted by name (P-224, P-256, P-384, P-521) or by bit strength, which maps
 * to those names. Key creation seeds a SHA-512 DigestRandomGenerator from CryptoRandom. It returns
 * the coordinates and scalar as byte arrays, together with the curve name and its dotted OID
 * string. The parameter getters and validators resolve CurveId through NistNamedCurves, so keys
 * made here work with them directly.
 */
using System;
using System.Collections.Generic;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Almebex.Bcl.Protocol;
using Almebex.Bcl.Utility;

namespace Almebex.Bcl.Security.Utility
{
    public class EcKeyUtilities
    {
        /// <summary>
        /// Returns a new list on every read, so callers may change it without affecting later
        /// reads.
        /// </summary>
        public static List<int> SupportedNistPCurveStrengths => new List<int>(new[] { 224, 256, 384, 521 });

        public EcKeyUtilities() { }

        /// <inheritdoc />
        public IEcKey CreateEcDsaNistPCurveKey(int Strength)
        {
            string name;
            // Uses the same strength-to-name mapping as GetNameForStrength, so 256 becomes P-256
            // and any other value, such as 512, throws.
            switch(Strength)
            {
                case 224:
                    name = "P-224";
                    break;
                case 256:
                    name = "P-256";
                    break;
                case 384:
                    name = "P-384";
                    break;
                case 521:
                    name = "P-521";
                    break;
                default:
                    throw new ArgumentException("Specified strength does not correspond to any NIST curve.", nameof(Strength));
            }
            return CreateEcDsaKey(name);
        }

        /// <inheritdoc />
        public IEcKey CreateEcDsaKey(string CurveName)
        {
            // Only the four NIST P-curve names are accepted, and the comparison is exact, so a
            // lowercase p-256 is rejected.
            if(CurveName != "P-224" && CurveName != "P-256" && CurveName != "P-384" &&
               CurveName != "P-521")
                throw new ArgumentException("The provided curve does not correspond to any supported curves.", nameof(CurveName));

            return CreateNistPCurveKey(CurveName, "ECDSA");
        }

        /// <inheritdoc />
        public IEcKey CreateEcDhNistPCurveKey(int Strength)
        {
            return CreateEcDhKey(GetNameForStrength(Strength));
        }

        public string GetNameForStrength(int Strength)
        {
            switch(Strength)
            {
                case 224:
                    return "P-224";
                case 256:
                    return "P-256";
                case 384:
                    return "P-384";
                case 521:
                    return "P-521";
                default:
                    throw new ArgumentException("Specified strength does not correspond to any NIST curve.", nameof(Strength));
            }
        }

        /// <inheritdoc />
        public IEcKey CreateEcDhKey(string CurveName)
        {
            if(CurveName != "P-224" && CurveName != "P-256" && CurveName != "P-384" &&
               CurveName != "P-521")
                throw new ArgumentException("The provided curve does not correspond to any supported curves.", nameof(CurveName));

            return CreateNistPCurveKey(CurveName, "ECDH");
        }

        public string GetIdForNistStrength(int Strength)
        {
            // Returns the curve's OID in dotted text form, the same string CreateNistPCurveKey
            // stores as CurveId.
            return NistNamedCurves.GetOid(GetNameForStrength(Strength)).Id;
        }

        protected virtual IEcKey CreateNistPCurveKey(string CurveName, string Algorithm)
        {
            if(CurveName == null)
                throw new ArgumentNullException(nameof(CurveName));

            // The Algorithm string, ECDSA or ECDH, goes to the generator and is the only
            // difference between the two key kinds.
            var generator = new ECKeyPairGenerator(Algorithm);

            var cryptoRandom = new CryptoRandom();
            var digest = new Org.BouncyCastle.Crypto.Digests.Sha512Digest();
            var rng = new DigestRandomGenerator(digest);
            rng.AddSeedMaterial(cryptoRandom.GetBytes(Constants.DefaultRandomStrength));
            var rand = new SecureRandom(rng);
            var param = new ECKeyGenerationParameters(NistNamedCurves.GetOid(CurveName), rand);

            generator.Init(param);
            var rawKey = generator.GenerateKeyPair();
            var priv = rawKey.Private as ECPrivateKeyParameters;
            var pub = rawKey.Public as ECPublicKeyParameters;

            // The public point is read in affine form, so X and Y are the plain curve coordinates,
            // and D is the private scalar. CurveId is the OID string from NistNamedCurves, which
            // later lookups parse back.
            return new EcKey(
                EndianSafeBitConverter.BcBigIntegerToBytes(pub.Q.AffineXCoord.ToBigInteger()),
                EndianSafeBitConverter.BcBigIntegerToBytes(pub.Q.AffineYCoord.ToBigInteger()),
                EndianSafeBitConverter.BcBigIntegerToBytes(priv.D),
                CurveName,
                NistNamedCurves.GetOid(CurveName).Id
            );
        }

        /// <summary>
        /// The four internal getters differ only in the algorithm label they pass to the shared
        /// protected builders.
        /// </summary>
        internal ECPublicKeyParameters GetEcDsaPublicKeyParameters(IEcKey Key)
        {
            return GetEcPublicKeyParameters(Key, "ECDSA");
        }

        internal ECPrivateKeyParameters GetEcDsaPrivateKeyParameters(IEcKey Key)
        {
            return GetEcPrivateKeyParameters(Key, "ECDSA");
        }

        internal ECPublicKeyParameters GetEcDhPublicKeyParameters(IEcKey Key)
        {
            return GetEcPublicKeyParameters(Key, "ECDH");
        }

        internal ECPrivateKeyParameters GetEcDhPrivateKeyParameters(IEcKey Key)
        {
            return GetEcPrivateKeyParameters(Key, "ECDH");
        }

        protected ECPublicKeyParameters GetEcPublicKeyParameters(IEcKey Key, string Algorithm)
        {
            if(Key == null)
                throw new ArgumentNullException(nameof(Key));
            if(Algorithm == null)
                throw new ArgumentNullException(nameof(Algorithm));

            X9ECParameters @params;
            try
            {
                // An exception while parsing CurveId or looking up the curve is replaced by
                // NotSupportedException, without the original as inner exception.
                @params = NistNamedCurves.GetByOid(new DerObjectIdentifier(Key.CurveId));
            }
            catch
            {
                throw new NotSupportedException("The curve in the key is not supported.");
            }

            var point = @params.Curve.CreatePoint(EndianSafeBitConverter.BytesToBcBigInteger(Key.X), EndianSafeBitConverter.BytesToBcBigInteger(Key.Y));

            // The curve comes from CurveId, while the domain OID attached here comes from
            // CurveName, so both fields must name the same curve.
            return new ECPublicKeyParameters(Algorithm, point, NistNamedCurves.GetOid(Key.CurveName));
        }

        protected ECPrivateKeyParameters GetEcPrivateKeyParameters(IEcKey Key, string Algorithm)
        {
            if(Key == null)
                throw new ArgumentNullException(nameof(Key));
            if(Algorithm == null)
                throw new ArgumentNullException(nameof(Algorithm));
            // Public-only keys are rejected here, before D is converted.
            if(!Key.HasPrivateInformation)
                throw new ArgumentException("The key has no private information.");
            return new ECPrivateKeyParameters(Algorithm, EndianSafeBitConverter.BytesToBcBigInteger(Key.D), new DerObjectIdentifier(Key.CurveId));
        }

        /// <summary>
        /// Validates a key for use with ECDSA.
        /// </summary>
        /// <param name="Key">The key to validate.</param>
        /// <returns>Whether the key is valid.</returns>
        public bool ValidateForDsa(IEcKey Key)
        {
            // Builds the point from X and Y on the curve found by CurveId, and rejects it if it is
            // the point at infinity.
            var point = NistNamedCurves.GetByOid(new DerObjectIdentifier(Key.CurveId)).Curve.CreatePoint(EndianSafeBitConverter.BytesToBcBigInteger(Key.X),
                                                                               EndianSafeBitConverter.BytesToBcBigInteger(Key.Y));

            if(point.IsInfinity)
                return false;

            var qx = EndianSafeBitConverter.BytesToBcBigInteger(Key.X);

            // Each coordinate must lie in 0 to p − 1, where p is the field characteristic; for
            // example, on P-256 an X equal to p fails.
            if(qx.CompareTo(BigInteger.Zero) < 0)
                return false;

            if(point.Curve.Field.Characteristic.Subtract(BigInteger.One).CompareTo(qx) < 0)
                return false;

            var qy = EndianSafeBitConverter.BytesToBcBigInteger(Key.Y);

            if(qy.CompareTo(BigInteger.Zero) < 0)
                return false;

            if(point.Curve.Field.Characteristic.Subtract(BigInteger.One).CompareTo(qy) < 0)
                return false;

            // The final check is BouncyCastle's own point validity test.
            return point.IsValid();
        }

        /// <summary>
        /// Validates a key for use with ECDH.
        /// </summary>
        /// <param name="Key">The key to validate.</param>
        /// <returns>Whether the key is valid.</returns>
        public bool ValidateForDh(IEcKey Key)
        {
            // ECDH keys pass or fail the same coordinate and point checks as ECDSA keys.
            return ValidateForDsa(Key);
        }
    }
}

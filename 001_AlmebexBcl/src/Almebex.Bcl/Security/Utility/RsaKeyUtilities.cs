/*
 * Generates RSA key pairs and converts IRsaKey values into the parameter types of the platform
 * crypto API and BouncyCastle. Keys taken from RSAParameters have every array reversed, and
 * GetRSAParameters reverses them back, so a key round-trips between the two. The BouncyCastle
 * paths instead pass each value through EndianSafeBitConverter in both directions. The class holds
 * no state, so its methods can be called in any order.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Security;
using Almebex.Bcl.Protocol;
using Almebex.Bcl.Utility;
using System;
using System.Linq;
using System.Security.Cryptography;

namespace Almebex.Bcl.Security.Utility {
	public class RsaKeyUtilities {
		public virtual IRsaKey CreateKey(int KeySize) {
			// Default generation goes through the platform provider rather than CreateKeyBc.
			return CreateKeyCsp(KeySize);
		}

		/// <summary>
		/// Generates a Public/Private RSA keypair using the given number of bits.
		/// </summary>
		public virtual IRsaKey CreateKeyCsp(int KeySize) {
			using (RSACryptoServiceProvider provider = new RSACryptoServiceProvider(KeySize)) {
				// Stops the provider from keeping the generated key in a key container once it is
				// disposed at the end of the using block.
				provider.PersistKeyInCsp = false;
				// Passing true exports the private values as well, which the eight-argument RsaKey
				// constructor needs because it throws on any null part.
				RSAParameters Parameters = provider.ExportParameters(true);

				// Every array is reversed from the order RSAParameters uses; GetRSAParameters
				// reverses them again, so both methods must keep the same convention.
				RsaKey retval = new RsaKey(Parameters.Modulus.Reverse().ToArray(), Parameters.Exponent.Reverse().ToArray(),
					Parameters.P.Reverse().ToArray(), Parameters.Q.Reverse().ToArray(), Parameters.DP.Reverse().ToArray(), Parameters.DQ.Reverse().ToArray(),
					Parameters.InverseQ.Reverse().ToArray(), Parameters.D.Reverse().ToArray());

				return retval;
			}
		}

		/// <summary>
		/// Generates a Public/Private RSA keypair using the given number of bits.
		/// </summary>
		public virtual IRsaKey CreateKeyBc(int Strength, int Certainty) {
			if (Strength <= 0) {
				throw new ArgumentException("Strength must be positive.", nameof(Strength));
			}

			if (Certainty <= 0) {
				throw new ArgumentException("Certainty must be positive.", nameof(Certainty));
			}
#pragma warning disable RECS0090
			RsaKeyPairGenerator Generator = new RsaKeyPairGenerator();
			// Randomness for prime generation comes from a SHA-512 digest generator seeded with
			// Constants.DefaultRandomStrength bytes from CryptoRandom.
			DigestRandomGenerator RandomGenerator = new DigestRandomGenerator(new Sha512Digest());
			RandomGenerator.AddSeedMaterial(new CryptoRandom().GetBytes(Constants.DefaultRandomStrength));
			SecureRandom BouncyRandom = new SecureRandom(RandomGenerator);
			// The public exponent is fixed at 65537. Strength is the modulus size in bits, and a
			// higher Certainty makes the prime tests run more rounds.
			Generator.Init(new RsaKeyGenerationParameters(new Org.BouncyCastle.Math.BigInteger("65537"),
				BouncyRandom, Strength, Certainty));

			AsymmetricCipherKeyPair Retval = Generator.GenerateKeyPair();

			RsaPrivateCrtKeyParameters PrivateParameters = Retval.Private as RsaPrivateCrtKeyParameters;
			RsaKeyParameters PublicParameters = Retval.Public as RsaKeyParameters;
			// The private exponent D is taken from PrivateParameters.Exponent, and QInv fills the
			// InverseQ slot.
			return new RsaKey(EndianSafeBitConverter.BcBigIntegerToBytes(PublicParameters.Modulus),
				EndianSafeBitConverter.BcBigIntegerToBytes(PublicParameters.Exponent),
				EndianSafeBitConverter.BcBigIntegerToBytes(PrivateParameters.P),
				EndianSafeBitConverter.BcBigIntegerToBytes(PrivateParameters.Q),
				EndianSafeBitConverter.BcBigIntegerToBytes(PrivateParameters.DP),
				EndianSafeBitConverter.BcBigIntegerToBytes(PrivateParameters.DQ),
				EndianSafeBitConverter.BcBigIntegerToBytes(PrivateParameters.QInv),
				EndianSafeBitConverter.BcBigIntegerToBytes(PrivateParameters.Exponent));
		}
#pragma warning restore RECS0090

		/// <summary>
		/// Retrieves the public parameters of this key.
		/// </summary>
		public virtual RsaKeyParameters GetRsaPublicParameters(IRsaKey Key) {
			if (Key == null) {
				throw new ArgumentNullException(nameof(Key));
			}

			return new RsaKeyParameters(isPrivate: false, EndianSafeBitConverter.BytesToBcBigInteger(Key.Modulus), EndianSafeBitConverter.BytesToBcBigInteger(Key.Exponent));
		}

		/// <summary>
		/// Retrieves the parameters of this key appended to the public parameters of it.
		/// </summary>
		public virtual RsaPrivateCrtKeyParameters GetRsaPrivateParameters(IRsaKey Key) {
			if (Key == null) {
				throw new ArgumentNullException(nameof(Key));
			}
			if (!Key.HasPrivateInformation) {
				throw new ArgumentException("The key has no private information.");
			}

			// The BouncyCastle constructor takes the modulus, the public exponent, the private
			// exponent, then P, Q, DP, DQ and QInv, so D must go third here.
			return new RsaPrivateCrtKeyParameters(EndianSafeBitConverter.BytesToBcBigInteger(Key.Modulus),
				EndianSafeBitConverter.BytesToBcBigInteger(Key.Exponent),
				EndianSafeBitConverter.BytesToBcBigInteger(Key.D),
				EndianSafeBitConverter.BytesToBcBigInteger(Key.P),
				EndianSafeBitConverter.BytesToBcBigInteger(Key.Q),
				EndianSafeBitConverter.BytesToBcBigInteger(Key.DP),
				EndianSafeBitConverter.BytesToBcBigInteger(Key.DQ),
				EndianSafeBitConverter.BytesToBcBigInteger(Key.InverseQ));
		}

		/// <summary>
		/// Retrieves the parameters of this key in the format used by the Crypto suite.
		/// </summary>
		public virtual RSAParameters GetRSAParameters(IRsaKey Key) {
			RSAParameters Retval = new RSAParameters {
				Exponent = Key.Exponent.Reverse().ToArray(),
				Modulus = Key.Modulus.Reverse().ToArray()
			};
			// For a public-only key the private fields stay null, which gives parameters that hold
			// only the modulus and the exponent.
			if (Key.HasPrivateInformation) {
				Retval.D = Key.D.Reverse().ToArray();
				Retval.DP = Key.DP.Reverse().ToArray();
				Retval.DQ = Key.DQ.Reverse().ToArray();
				Retval.InverseQ = Key.InverseQ.Reverse().ToArray();
				Retval.P = Key.P.Reverse().ToArray();
				Retval.Q = Key.Q.Reverse().ToArray();
			}
			return Retval;
		}
	}
}

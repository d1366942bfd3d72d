/*
 * Produces Diffie-Hellman domain parameters and key pairs with BouncyCastle. Both methods build
 * the same randomness chain: bytes from CryptoRandom seed a SHA-512 DigestRandomGenerator, which
 * is wrapped in a SecureRandom for the BouncyCastle generator. GenerateDhParameter converts the
 * parameters to byte arrays with EndianSafeBitConverter inside a DiffieHellmannParameters.
 * GenerateKey converts them back to BigIntegers, so the output of the first method can be passed
 * straight to the second.
 */
using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Security;
using Almebex.Bcl.Protocol;
using Almebex.Bcl.Utility;

namespace Almebex.Bcl.Security.Utility
{
    public class DiffieHellmannKeyGenerator
    {
        public DiffieHellmannKeyGenerator() { }

        public virtual IDiffieHellmannParameters GenerateDhParameter(int Strength, int Certainty)
        {
            if(Strength <= 0)
                throw new ArgumentException("Strength must be positive.", nameof(Strength));
            if(Certainty <= 0)
                throw new ArgumentException("Certainty must be positive.", nameof(Certainty));

            var paramGen = new DHParametersGenerator();
            var digest = new Sha512Digest();

            var cryptoRandom = new CryptoRandom();
            var rng = new DigestRandomGenerator(digest);
            rng.AddSeedMaterial(cryptoRandom.GetBytes(Constants.DefaultRandomStrength));
            var secRand = new SecureRandom(rng);

            paramGen.Init(Strength, Certainty, secRand);
            var parameters = paramGen.GenerateParameters();

            // Strength and Certainty were checked positive above, so the uint casts keep their
            // values. The constructor runs ValidateParameters(false), so generated values that
            // fail its bit-length, subgroup-size or generator checks raise ArgumentException here
            // instead of being returned.
            return new DiffieHellmannParameters(EndianSafeBitConverter.BcBigIntegerToBytes(parameters.P), EndianSafeBitConverter.BcBigIntegerToBytes(parameters.G),
                                              EndianSafeBitConverter.BcBigIntegerToBytes(parameters.Q), (uint)Strength, (uint)Certainty);
        }

        public virtual AsymmetricCipherKeyPair GenerateKey(IDiffieHellmannParameters Parameters)
        {
            if(Parameters == null)
                throw new ArgumentNullException(nameof(Parameters));

            // Rebuilds BouncyCastle DH parameters from P, G and Q only; Strength and Certainty
            // play no part in key generation.
            var cryptoParams = new DHParameters(EndianSafeBitConverter.BytesToBcBigInteger(Parameters.P),
                                             EndianSafeBitConverter.BytesToBcBigInteger(Parameters.G),
                                             EndianSafeBitConverter.BytesToBcBigInteger(Parameters.Q));

            var digest = new Sha512Digest();
            var cryptoRandom = new CryptoRandom();
            var rng = new DigestRandomGenerator(digest);
            rng.AddSeedMaterial(cryptoRandom.GetBytes(Constants.DefaultRandomStrength));
            var secRand = new SecureRandom(rng);

            var keyGenParams = new DHKeyGenerationParameters(secRand, cryptoParams);
            var generator = new DHKeyPairGenerator();
            generator.Init(keyGenParams);

            return generator.GenerateKeyPair();
        }
    }
}

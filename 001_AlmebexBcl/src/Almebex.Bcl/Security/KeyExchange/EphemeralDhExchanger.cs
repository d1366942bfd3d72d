using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Almebex.Bcl.Security.Utility;
using Almebex.Bcl.Utility;

namespace Almebex.Bcl.Security.KeyExchange
{
    /// <summary>
    /// Represents a diffie hellman key exchanger.
    /// </summary>
    public class EphemeralDhExchanger : IDhExchanger
    {
        /// <summary>
        /// Gets the diffie hellman parameters.
        /// </summary>
        /// <value>The diffie hellman parameters.</value>
        protected IDiffieHellmannParameters DhParameters { get; }

        /// <summary>
        /// Gets the diffie hellman key.
        /// </summary>
        /// <value>The key.</value>
        protected AsymmetricCipherKeyPair DhKey { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="EphemeralDhExchanger"/> class.
        /// </summary>
        /// <param name="DhParameters">The diffie hellman parameters.</param>
        /// <exception cref="ArgumentException">Thrown if the created public value was invalid.</exception>
        public EphemeralDhExchanger(IDiffieHellmannParameters DhParameters)
        {
            this.DhParameters = DhParameters ?? throw new ArgumentNullException(nameof(DhParameters));

            // Each instance makes its own fresh key pair, so the key is never shared between
            // exchanges.
            DiffieHellmannKeyGenerator generator = new DiffieHellmannKeyGenerator();
            DhKey = generator.GenerateKey(DhParameters);

            // Our own public value is checked with the same rules as a peer's. Unusable parameters
            // therefore fail at construction rather than during an exchange.
            if (!ValidatePublicValue(GetPublicValue()))
                throw new ArgumentException("The public value created from the parameters is not a useable value.");
        }

        /// <summary>
        /// Gets the public value.
        /// </summary>
        public byte[] GetPublicValue()
        {
            return EndianSafeBitConverter.BcBigIntegerToBytes((DhKey.Public as DHPublicKeyParameters).Y);
        }

        /// <summary>
        /// Calculates the key material.
        /// </summary>
        /// <param name="PublicValue">The public value of the other party.</param>
        public virtual byte[] CalculateKeyMaterial(byte[] PublicValue)
        {
            // The peer value is checked before any agreement is computed. A null value throws
            // instead of returning false.
            if (!ValidatePublicValue(PublicValue ?? throw new ArgumentNullException(nameof(PublicValue))))
                throw new ArgumentException("The public value is not a useable value.");

            DHBasicAgreement exchanger = new DHBasicAgreement();
            exchanger.Init(DhKey.Private);

            // The peer value is combined with our own domain parameters, not with any sent by the
            // peer.
            return EndianSafeBitConverter.BcBigIntegerToBytes(exchanger.CalculateAgreement(new DHPublicKeyParameters(EndianSafeBitConverter.BytesToBcBigInteger(PublicValue), (DhKey.Public as DHPublicKeyParameters).Parameters)));
        }

        /// <summary>
        /// Validates the public value.
        /// </summary>
        /// <param name="PublicValue">The public value.</param>
        public bool ValidatePublicValue(byte[] PublicValue)
        {
            BigInteger key = EndianSafeBitConverter.BytesToBcBigInteger(PublicValue ?? throw new ArgumentNullException(nameof(PublicValue)));
            BigInteger p = EndianSafeBitConverter.BytesToBcBigInteger(DhParameters.P);
            BigInteger q = EndianSafeBitConverter.BytesToBcBigInteger(DhParameters.Q);

            // Only values with 1 < y < p are accepted. This rejects 0, 1 and anything at or above
            // the modulus.
            if (key.CompareTo(p) >= 0 || key.CompareTo(BigInteger.One) <= 0)
                return false;

            // y^q mod p must be 1, which holds only when y lies in the subgroup of order q.
            if (!key.ModPow(q, p).Equals(BigInteger.One))
                return false;

            return true;
        }
    }
}

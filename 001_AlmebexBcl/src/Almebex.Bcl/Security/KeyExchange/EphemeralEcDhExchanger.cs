using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Parameters;
using Almebex.Bcl.Logging;
using Almebex.Bcl.Security.Utility;
using Almebex.Bcl.Utility;

namespace Almebex.Bcl.Security.KeyExchange
{
    /// <summary>
    /// Represents a EC diffie hellman key exchanger.
    /// </summary>
    public class EphemeralEcDhExchanger : IDhExchanger, IClearable
    {
        /// <summary>
        /// Gets a value indicating whether this instance has been cleared.
        /// </summary>
        /// <value><c>true</c> if this instance is cleared; otherwise, <c>false</c>.</value>
        public bool IsCleared
        {
            get
            {
                // The cleared state comes from the key. Once Clear has run, GetPublicValue and
                // CalculateKeyMaterial throw.
                return Key.IsCleared;
            }
        }

        /// <summary>
        /// Gets the diffie hellman key.
        /// </summary>
        /// <value>The key.</value>
        protected IEcKey Key { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="EphemeralEcDhExchanger"/> class.
        /// </summary>
        /// <param name="CurveName">The name of the curve to use.</param>
        /// <exception cref="NotSupportedException">Thrown if an exchange flag was selected that is not supported.</exception>
        public EphemeralEcDhExchanger(string CurveName)
        {
            try
            {
                Key = new EcKeyUtilities().CreateEcDhKey(CurveName);
            }
            catch (Exception ex)
            {
                // Any failure while creating the key, such as an unknown curve name, surfaces as
                // NotSupportedException. The original error is kept as the inner exception.
                throw new NotSupportedException("The selected exchange flag is not supported by this class.", ex);
            }
        }

        /// <summary>
        /// Gets the public value.
        /// </summary>
        /// <exception cref="InvalidOperationException">Thrown when the container is cleared.</exception>
        public virtual byte[] GetPublicValue()
        {
            if (IsCleared)
            {
                throw new InvalidOperationException("The class has been cleared.");
            }

            return Key.ExportPublicBytes();
        }

        /// <summary>
        /// Calculates the key material.
        /// </summary>
        /// <param name="PublicValue">The public value of the other party.</param>
        /// <exception cref="InvalidOperationException">Thrown when the container is cleared.</exception>
        /// <exception cref="ArgumentException">Thrown when the public value is not usable.</exception>
        public virtual byte[] CalculateKeyMaterial(byte[] PublicValue)
        {
            if (IsCleared)
            {
                throw new InvalidOperationException("The class has been cleared.");
            }

            // A null value makes ValidatePublicValue throw ArgumentNullException. Any other
            // unusable value ends up here as ArgumentException.
            if (!ValidatePublicValue(PublicValue))
            {
                throw new ArgumentException("The provided value was invalid.");
            }

            // ECDHC is cofactor Diffie-Hellman. The agreement returns the x coordinate of the
            // shared point, and that is converted to bytes.
            ECDHCBasicAgreement calculator = new ECDHCBasicAgreement();
            calculator.Init(new EcKeyUtilities().GetEcDhPrivateKeyParameters(Key));

            // The peer bytes are parsed again here. The key built during validation has already
            // been cleared.
            return EndianSafeBitConverter.BcBigIntegerToBytes(calculator.CalculateAgreement(new EcKeyUtilities().GetEcDhPublicKeyParameters(new EcKey(PublicValue))));
        }

        /// <summary>
        /// Validates the public value.
        /// </summary>
        /// <param name="PublicValue">The public value.</param>
        /// <exception cref="ArgumentNullException">Thrown if the provided public value was null.</exception>
        public virtual bool ValidatePublicValue(byte[] PublicValue)
        {
            if (PublicValue == null)
            {
                throw new ArgumentNullException(nameof(PublicValue));
            }

            try
            {
                EcKey key = new EcKey(PublicValue);
                bool result = new EcKeyUtilities().ValidateForDh(key);
                // The temporary key built from the peer bytes is cleared once it has been checked.
                key.Clear();

                return result;
            }
            catch (Exception ex)
            {
                // Parse and validation errors are logged and reported only as false. Callers never
                // see the original exception.
                Logger.Log(this, LogLevel.Error, "An error occured during the validation of a public EC key.", ex, nameof(ValidatePublicValue));
                return false;
            }
        }

        /// <summary>
        /// Clears the key and any other relevant information.
        /// </summary>
        public void Clear()
        {
            // Clearing cannot be undone, and the instance is unusable for exchanges afterwards.
            Key.Clear();
        }
    }
}

using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Signers;
using System.Security.Cryptography;
using Almebex.Bcl.Security.Utility;
using Almebex.Bcl.Utility;
using Almebex.Bcl.Utility.Arrays;

namespace Almebex.Bcl.Security.Authentication
{
    /// <summary>
    /// Generic message signing and verification with EC-DSA with a choice of hash algorithm.
    /// </summary>
    public class EcDsa : IMessageAuthenticator, IDisposable
    {
        /// <summary>
        /// The underlying signer.
        /// </summary>
        protected ECDsaSigner Signer { get; }
        /// <summary>
        /// The underlying checker.
        /// </summary>
        protected ECDsaSigner Checker { get; }

        /// <summary>
        /// The message hash to be used.
        /// </summary>
        protected HashAlgorithm MessageHash { get; }

        /// <summary>
        /// The IArrayFactory to use.
        /// </summary>
        protected IArrayFactory ArrayFactory { get; }

        /// <summary>
        /// Whether the instance is for signing or verification.
        /// </summary>
        public bool IsForSigning { get; }

        /// <summary>
        /// The size of the signatures in bytes.
        /// </summary>
        public int SignatureSize { get; }

        /// <summary>
        /// Whether the instance has been cleared.
        /// </summary>
        public bool IsCleared { get; private set; }

        /// <summary>
        /// For now, no authenticator is paralleliseable.
        /// </summary>
        public bool IsParalleliseable 
        {
            // Always false, so callers never share one instance across threads.
            get { return false; }
        }

        /// <summary>
        /// Constructs an EcDsa verifier or signer.
        /// </summary>
        /// <param name="EcKey">The EC key to use.</param>
        /// <param name="MessageHash">The hash to use for the message.</param>
        /// <param name="KGeneratorHash">The hash to use for the HMAC in the DsaKCalculator. This should be the same as the message hash.</param>
        /// <exception cref="ArgumentException">Thrown if the EC key has no private data and IsForSigning is true, or if the key is invalid.</exception>
        /// <exception cref="ArgumentNullException">Thrown if the message hash or the array factory is null.</exception>
        public EcDsa(IEcKey EcKey, HashAlgorithm MessageHash, IDigest KGeneratorHash, bool IsForSigning, IArrayFactory ArrayFactory)
        {
            this.MessageHash = MessageHash ?? throw new ArgumentNullException(nameof(MessageHash));

            if(!(EcKey.HasPrivateInformation) && IsForSigning)
            {
                throw new ArgumentException("The provided RSA key has no private information, and as such can't be used for signing.");
            }
            // The key is validated before any key parameters are taken from it.
            if (!new EcKeyUtilities().ValidateForDsa(EcKey))
            {
                throw new ArgumentException("The provided EC key is invalid", nameof(EcKey));
            }

            this.IsForSigning = IsForSigning;
            this.ArrayFactory = ArrayFactory ?? throw new ArgumentNullException(nameof(ArrayFactory));
            IsCleared = false;
            // HMacDsaKCalculator derives k from the private key and the message hash, so signing
            // the same message gives the same signature. On verifying instances only the verify
            // path of this signer is used.
            Signer = new ECDsaSigner(new Org.BouncyCastle.Crypto.Signers.HMacDsaKCalculator(KGeneratorHash));

            if (IsForSigning)
            {
                Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters KeyParameters = new EcKeyUtilities().GetEcDsaPrivateKeyParameters(EcKey);
                // Each of R and S takes the field size rounded up to whole bytes. For P-521, 521 /
                // 8 = 65 with a remainder, so 66 bytes each and a 132-byte signature.
                if (KeyParameters.Parameters.Curve.FieldSize % 8 == 0)
                {
                    SignatureSize = (KeyParameters.Parameters.Curve.FieldSize / 8) * 2;
                }
                else
                {
                    SignatureSize = ((KeyParameters.Parameters.Curve.FieldSize / 8) + 1) * 2;
                }
                Signer.Init(true, KeyParameters);
                // Checker exists only on signing instances and uses the public half of the same
                // key. Verifying instances leave it null.
                Checker = new ECDsaSigner();
                Checker.Init(false, new EcKeyUtilities().GetEcDsaPublicKeyParameters(EcKey));
            }
            else
            {
                Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters KeyParameters = new EcKeyUtilities().GetEcDsaPublicKeyParameters(EcKey);
                if (KeyParameters.Parameters.Curve.FieldSize % 8 == 0)
                {
                    SignatureSize = (KeyParameters.Parameters.Curve.FieldSize / 8) * 2;
                }
                else
                {
                    SignatureSize = ((KeyParameters.Parameters.Curve.FieldSize / 8) + 1) * 2;
                }
                Signer.Init(false, KeyParameters);
                Checker = null;
            }
        }

        /// <summary>
        /// Calculates a message signature.
        /// </summary>
        /// <param name="Data">The data for which to calculate the signature.</param>
        /// <returns>The data's signature.</returns>
        /// <exception cref="ArgumentNullException">Thrown if the provided arguments were null.</exception>
        /// <exception cref="InvalidOperationException">Thrown if the Signer was not initialised for signing.</exception>
        public virtual IArray CalculateSignature(IUnControlledArray Data)
        {
            if (Data == null)
            {
                throw new ArgumentNullException(nameof(Data));
            }
            if (!IsForSigning)
            {
                throw new InvalidOperationException("The EcDsa class is set up for verification, not signing.");
            }

            byte[] Input = MessageHash.ComputeHash(Data.GetUnderlyingArray(), 0, Data.Count);
            var Signature = Signer.GenerateSignature(Input);

            // Each fresh signature is checked against the public key before it is returned, so a
            // bad signature throws here instead of being sent. Checker is only set on signing
            // instances, which the IsForSigning check above ensures.
            if (!Checker.VerifySignature(Input, Signature[0], Signature[1]))
            {
                throw new Exception("The EcDsa failed to validate itself.");
            }

            byte[] SignatureR = EndianSafeBitConverter.BcBigIntegerToBytes(Signature[0]);
            byte[] SignatureS = EndianSafeBitConverter.BcBigIntegerToBytes(Signature[1]);

            // R is widened to exactly half of SignatureSize, so the verifier can split the
            // signature at Count / 2. The added bytes are zeros placed after the copied value.
            if(SignatureR.Length < SignatureSize / 2)
            {
                byte[] Temp = new byte[SignatureSize / 2];
                Buffer.BlockCopy(SignatureR, 0, Temp, 0, SignatureR.Length);
                SignatureR = Temp;
            }

            if(SignatureS.Length < SignatureSize / 2)
            {
                byte[] Temp = new byte[SignatureSize / 2];
                Buffer.BlockCopy(SignatureS, 0, Temp, 0, SignatureS.Length);
                SignatureS = Temp;
            }

            // After widening, each part is at least half the size. A total above SignatureSize
            // means R or S was longer than its half, and the fixed layout would no longer hold.
            if(SignatureR.Length + SignatureS.Length > SignatureSize)
            {
                throw new Exception("The EcDsa signature was bigger than expected.");
            }

            return ArrayUtilities.Concatenate(ArrayFactory, SignatureR, SignatureS);
        }

        /// <summary>
        /// Verifies ta message signature.
        /// </summary>
        /// <param name="Signature">The signature to verify.</param>
        /// <param name="Data">The data to verify the signature for.</param>
        /// <returns>The result of the verification.</returns>
        /// <exception cref="ArgumentNullException">Thrown if the provided arguments were null.</exception>
        /// <exception cref="InvalidOperationException">Thrown if the Signer was not initialised for verification.</exception>
        public virtual bool VerifySignature(IUnControlledArray Signature, IUnControlledArray Data)
        {
            if (Data == null)
            {
                throw new ArgumentNullException(nameof(Data));
            }
            if (Signature == null)
            {
                throw new ArgumentNullException(nameof(Signature));
            }
            if (IsForSigning)
            {
                throw new InvalidOperationException("The EcDsa class is set up for signing, not verification.");
            }

            // The signature is read as R followed by S, each Signature.Count / 2 bytes. This is
            // the layout CalculateSignature produces.
            Org.BouncyCastle.Math.BigInteger SignatureR =
                EndianSafeBitConverter.BytesToBcBigInteger(ArrayUtilities.Copy(Signature, 0, Signature.Count / 2));
            Org.BouncyCastle.Math.BigInteger SignatureS =
                EndianSafeBitConverter.BytesToBcBigInteger(ArrayUtilities.Copy(Signature, Signature.Count / 2, Signature.Count / 2));

            // The message is hashed with MessageHash here as well, so both sides must use the same
            // hash algorithm.
            return Signer.VerifySignature(MessageHash.ComputeHash(Data.GetUnderlyingArray(), 0, Data.Count), SignatureR, SignatureS);
        }

        /// <summary>
        /// Clears this authenticator, making it non-responsive.
        /// 
        /// Simply wraps Dispose.
        /// </summary>
        public void Clear()
        {
            Dispose();
        }

        /// <summary>
        /// Implementation of the IDispoable interface.
        /// </summary>
        /// <param name="disposing">Whether it is actually disposing the class.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated Clear or Dispose calls do nothing after the first. Only MessageHash is
            // released; the signer and key parameters stay set.
            if (!IsCleared)
            {
                if (disposing)
                {
                    MessageHash.Dispose();
                }
                IsCleared = true;
            }
        }

        /// <summary>
        /// IDisposable implementation.
        /// 
        /// Releases the message hash used by this class.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
    }
}

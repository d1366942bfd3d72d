using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Almebex.Bcl.Protocol;
using Almebex.Bcl.Security.Utility;
using Almebex.Bcl.Utility;
using Almebex.Bcl.Utility.Arrays;
using System;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Crypto;

namespace Almebex.Bcl.Security.Authentication
{
    /// <summary>
    /// Generic message signing and verification with RSA-PSS with a choice of hash algorithm.
    /// </summary>
    public class RsaPss : IMessageAuthenticator
    {
        /// <summary>
        /// The underlying signer.
        /// </summary>
        protected PssSigner Signer { get; }
        /// <summary>
        /// The underlying checker.
        /// </summary>
        protected PssSigner Checker { get; }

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
        /// For now, no authenticator is paralleliseable.
        /// </summary>
        public bool IsParalleliseable
        {
            get { return false; }
        }

        /// <summary>
        /// Whether the instance has been cleared.
        /// </summary>
        public bool IsCleared { get; private set; }

        /// <summary>
        /// Constructs a RsaPss verifier or signer.
        /// </summary>
        /// <param name="RsaKey">The RSA key to use.</param>
        /// <param name="HashAlgorithm">The hash algorithm to use.</param>
        /// <exception cref="ArgumentException">Thrown if the RSA key has no private data and IsForSigning is true.</exception>
        /// <exception cref="ArgumentNullException">Thrown if the given RSA key is null.</exception>
        public RsaPss(IRsaKey RsaKey, IDigest HashAlgorithm, bool IsForSigning, IArrayFactory ArrayFactory)
        {
            if (HashAlgorithm == null)
            {
                throw new ArgumentNullException(nameof(HashAlgorithm));
            }

            if (RsaKey == null)
            {
                throw new ArgumentNullException(nameof(RsaKey));
            }

            // A public-only key is enough for verification.
            if (!(RsaKey.HasPrivateInformation) && IsForSigning)
            {
                throw new ArgumentException("The provided RSA key has no private information, and as such can't be used for signing.");
            }

            this.IsForSigning = IsForSigning;
            this.ArrayFactory = ArrayFactory ?? throw new ArgumentNullException(nameof(ArrayFactory));
            IsCleared = false;

            // Signature length equals the modulus length in bytes, e.g. Strength 2048 gives 256.
            // Integer division drops any remainder bits.
            SignatureSize = RsaKey.Strength / 8;
            // Salt length equals the digest size, e.g. 32 bytes with SHA-256. The verifying side
            // must use the same digest so both agree on it.
            Signer = new PssSigner(new RsaEngine(), HashAlgorithm, HashAlgorithm.GetDigestSize());
            // Randomness for the PSS salt comes from a SHA-512 digest generator seeded with fresh
            // CryptoRandom bytes.
            DigestRandomGenerator DigestGen = new DigestRandomGenerator(new Sha512Digest());
            DigestGen.AddSeedMaterial(new CryptoRandom().GetBytes(Constants.DefaultRandomStrength));
            SecureRandom SecRandom = new SecureRandom(DigestGen);

            if (IsForSigning)
            {
                Signer.Init(true, new ParametersWithRandom(new RsaKeyUtilities().GetRsaPrivateParameters(RsaKey), SecRandom));
                // A signing instance also keeps a public-key verifier, used to check each
                // signature before it is returned.
                Checker = new PssSigner(new RsaEngine(), HashAlgorithm, HashAlgorithm.GetDigestSize());
                DigestRandomGenerator DigestGenChecker = new DigestRandomGenerator(new Sha512Digest());
                DigestGenChecker.AddSeedMaterial(new CryptoRandom().GetBytes(Constants.DefaultRandomStrength));
                Checker.Init(false, new ParametersWithRandom(new RsaKeyUtilities().GetRsaPublicParameters(RsaKey), new SecureRandom(DigestGenChecker)));
            }
            else
            {
                Signer.Init(false, new ParametersWithRandom(new RsaKeyUtilities().GetRsaPublicParameters(RsaKey), SecRandom));
                // Verifying instances have no Checker, which Clear allows for.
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
                throw new InvalidOperationException("The RsaPss class is set up for verification, not signing.");
            }

            // Only the first Data.Count bytes of the underlying array are hashed.
            Signer.BlockUpdate(Data.GetUnderlyingArray(), 0, Data.Count);

            byte[] Signature = Signer.GenerateSignature();

            // Fed only after GenerateSignature has finished, since Signer and Checker share the
            // same HashAlgorithm object.
            Checker.BlockUpdate(Data.GetUnderlyingArray(), 0, Data.Count);

            // A signature that fails its own check throws rather than being returned.
            if(!Checker.VerifySignature(Signature))
            {
                throw new Exception("The RsaPss failed to validate itself.");
            }

            return ArrayUtilities.AsIArray(Signature);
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
                throw new InvalidOperationException("The RsaPss class is set up for signing, not verification.");
            }

            // In verify mode Signer was initialised with the public key and does the checking.
            Signer.BlockUpdate(Data.GetUnderlyingArray(), 0, Data.Count);

            return Signer.VerifySignature(Signature.ToArray());
        }

        /// <summary>
        /// Clears the authenticator.
        /// </summary>
        public void Clear()
        {
            IsCleared = true;
            // Reset discards any partly hashed data.
            Signer.Reset();
            Checker?.Reset();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using Almebex.Bcl.Logging;
using Almebex.Bcl.Protocol.FeatureFlags;
using Almebex.Bcl.Security.Authentication;
using Almebex.Bcl.Security.Storage;
using Almebex.Bcl.Security.Utility;
using Almebex.Bcl.Utility;

namespace Almebex.Bcl.Security.Certificate
{
    /// <summary>
    /// Almebex's common .net implementation of ICertificate.
    /// </summary>
    public class AlmebexCertificate
    : ICertificate
    {
        /// <summary>
        /// Gets the key.
        /// </summary>
        protected IAsymmetricKey Key { get; }

        /// <summary>
        /// Gets the authenticator factory.
        /// </summary>
        protected IAsymmetricAuthenticatorFactory AuthenticatorFactory { get; }

        /// <summary>
        /// Gets the name of the client.
        /// </summary>
        public string ClientName { get; }

        /// <summary>
        /// Gets the type.
        /// </summary>
        public CertificateFlag CertificateType
        {
            get { return CertificateFlag.Almebex; }
        }

        /// <summary>
        /// Gets the algorithm used for the signature in this certificate.
        /// </summary>
        public AsymmetricAuthenticationFlag CertificateAlgorithm
        {
            get;
        }

        /// <summary>
        /// Gets the valid until.
        /// </summary>
        public DateTime ValidUntil
        {
            get;
        }

        /// <summary>
        /// Gets the length of the signature.
        /// </summary>
        /// <value>The length of the signature.</value>
        public int SignatureLength
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the signature.
        /// </summary>
        public string Signature
        {
            get; private set;
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="AlmebexCertificate"/> can sign.
        /// </summary>
        /// <value>
        ///  <c>true</c> if this instance can sign; otherwise, <c>false</c>.
        /// </value>
        public bool CanSign
        {
            get
            {
                // This depends only on the key; a certificate loaded without a private key can
                // still be verified but not signed.
                return Key.HasPrivateInformation;
            }
        }
        
        /// <summary>
        /// Gets a value indicating whether [is cleared].
        /// </summary>
        public bool IsCleared
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AlmebexCertificate"/> class.
        /// </summary>
        /// <param name="ClientName">Name of the client.</param>
        /// <param name="ValidUntil">The valid until.</param>
        /// <param name="CertificateAlgorithm">The certificate algorithm.</param>
        /// <param name="Key">The key.</param>
        /// <param name="AuthenticatorFactory">The authenticator factory.</param>
        /// <exception cref="ArgumentException">
        /// The provided key does not have private information. - Key
        /// </exception>
        /// <exception cref="ArgumentNullException">
        /// ClientName
        /// or
        /// CertificateAlgorithm
        /// or
        /// Key
        /// or
        /// AuthenticatorFactory
        /// </exception>
        public AlmebexCertificate(string ClientName, DateTime ValidUntil, AsymmetricAuthenticationFlag CertificateAlgorithm, IAsymmetricKey Key, IAsymmetricAuthenticatorFactory AuthenticatorFactory)
        {
            this.ClientName = ClientName ?? throw new ArgumentNullException(nameof(ClientName));
            this.ValidUntil = ValidUntil;
            this.CertificateAlgorithm = CertificateAlgorithm ?? throw new ArgumentNullException(nameof(CertificateAlgorithm));
            this.Key = Key ?? throw new ArgumentNullException(nameof(Key));
            this.AuthenticatorFactory = AuthenticatorFactory ?? throw new ArgumentNullException(nameof(AuthenticatorFactory));
            Signature = null;
            // A null Signature and a length of -1 mark the certificate as unsigned, which is the
            // state Initialize requires.
            SignatureLength = -1;

            // Runs after the fields are assigned. An unsigned certificate is useless without a
            // private key, because Initialize has to sign with it.
            if (!Key.HasPrivateInformation)
                throw new ArgumentException(
                    "The provided key does not have private information.",
                    nameof(Key)
                );
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AlmebexCertificate"/> class.
        /// </summary>
        /// <param name="ClientName">Name of the client.</param>
        /// <param name="ValidUntil">The valid until.</param>
        /// <param name="CertificateAlgorithm">The certificate algorithm.</param>
        /// <param name="Key">The key.</param>
        /// <param name="Signature">The signature.</param>
        /// <param name="AuthenticatorFactory">The factory used for creating authenticators.</param>
        /// <exception cref="ArgumentNullException">
        /// ClientName
        /// or
        /// CertificateAlgorithm
        /// or
        /// Key
        /// or
        /// Signature
        /// or
        /// AuthenticatorFactory
        /// </exception>
        public AlmebexCertificate(string ClientName, DateTime ValidUntil, AsymmetricAuthenticationFlag CertificateAlgorithm, IAsymmetricKey Key, string Signature, IAsymmetricAuthenticatorFactory AuthenticatorFactory)
        {
            this.ClientName = ClientName ?? throw new ArgumentNullException(nameof(ClientName));
            this.ValidUntil = ValidUntil;
            this.CertificateAlgorithm = CertificateAlgorithm ?? throw new ArgumentNullException(nameof(CertificateAlgorithm));
            this.Key = Key ?? throw new ArgumentNullException(nameof(Key));
            this.AuthenticatorFactory = AuthenticatorFactory ?? throw new ArgumentNullException(nameof(AuthenticatorFactory));
            this.Signature = Signature ?? throw new ArgumentNullException(nameof(Signature));

            // Holds the decoded byte count, not the Base64 text length; a 64-byte signature is 88
            // Base64 characters but SignatureLength is 64.
            SignatureLength = EndianSafeBitConverter.DecodeBase64(Signature).Length;
        }

        /// <summary>
        /// Initialize this instance of the certificate.
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// The signature field has already been set.
        /// </exception>
        public void Initialize()
        {
            // Signing happens once only; a second call, or a call on a certificate built with a
            // signature, throws.
            if (Signature != null)
                throw new InvalidOperationException("The signature field has already been set.");

            IMessageSigner Signer = AuthenticatorFactory.GetSigner(CertificateAlgorithm, Key);

            try
            {
                // The signature covers ExportBytes(false), so it never signs itself. Verify must
                // rebuild exactly these bytes.
                using (Almebex.Bcl.Utility.Arrays.IArray NameSignature = Signer.CalculateSignature(this.ExportBytes(false).AsIArray()))
                {
                    this.Signature = EndianSafeBitConverter.EncodeBase64(NameSignature.ToArray());
                    this.SignatureLength = NameSignature.Count;
                }
            }
            finally
            {
                // The signer is cleared even when signing throws.
                Signer.Clear();
            }
        }

        /// <summary>
        /// Verifies the signature of this certificate against its key.
        /// </summary>
        /// <returns><c>true</c> if the signature is valid and the certificate has not expired; otherwise, <c>false</c>.</returns>
        public bool Verify()
        {
            // The signature is checked first and the expiry second. An expired certificate with a
            // valid signature still returns false.
            IMessageVerifier Verifier = AuthenticatorFactory.GetVerifier(this.CertificateAlgorithm, Key);

            try
            {
                using (var Signature = EndianSafeBitConverter.DecodeBase64(this.Signature).AsIArray())
                using (var Data = this.ExportBytes(false).AsIArray())
                    if (!Verifier.VerifySignature(Signature, Data))
                        return false;
            }
            finally
            {
                Verifier.Clear();
            }

            // Compared against UTC. Only the year, month and day of ValidUntil are signed, but the
            // full value, including the time of day, decides expiry here.
            return ValidUntil > DateTime.UtcNow;
        }

        /// <summary>
        /// Exports the bytes.
        /// </summary>
        /// <returns></returns>
        public byte[] ExportBytes()
        {
            // The public form appends the signature, unlike the bytes that get signed.
            return ExportBytes(true);
        }

        /// <summary>
        /// Exports the contents of the implementing object within a StorageObject.
        /// </summary>
        /// <returns>
        /// A StorageObject containing the information of this object.
        /// </returns>
        /// <exception cref="InvalidOperationException">The EcKey was cleared.</exception>
        public StorageObject Export()
        {
            // A cleared certificate cannot be exported because its key has been cleared.
            if (IsCleared)
                throw new InvalidOperationException("The EcKey was cleared.");

            return new StorageObject(
                "AlmebexCertificate",
                new List<StorageEntry>()
                {
                    new StorageEntry("CertificateType", false, false, this.CertificateType.GetBytes()),
                    new StorageEntry("ClientName", false, false, EndianSafeBitConverter.GetBytes(ClientName)),
                    new StorageEntry("ValidUntil", false, false, EndianSafeBitConverter.GetBytes(ValidUntil.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))),
                    new StorageEntry("Signature", false, false, EndianSafeBitConverter.DecodeBase64(Signature)),
                    new StorageEntry("CertificateAlgorithm", false, false, this.CertificateAlgorithm.GetBytes())
                },
                new StorageObject[] {
                    this.Key.Export()
                }
            );
        }
        
        /// <summary>
        /// Returns a signer for this certificate.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException">Can't create an authenticator without private key data.</exception>
        public IMessageSigner CreateSigner()
        {
            // Only signing needs private key data; CreateVerifier has no such check.
            if (!this.CanSign)
                throw new InvalidOperationException("Can't create an authenticator without private key data.");
            
            return AuthenticatorFactory.GetSigner(CertificateAlgorithm, Key);
        }

        /// <summary>
        /// Returns a verifier for this certificate.
        /// </summary>
        /// <returns></returns>
        public IMessageVerifier CreateVerifier()
        {
            return AuthenticatorFactory.GetVerifier(CertificateAlgorithm, Key);
        }

        /// <summary>
        /// Exports the bytes.
        /// </summary>
        /// <param name="DoIncludeSignature">if set to <c>true</c> [do include signature].</param>
        /// <exception cref="ArgumentException">The date could not be binarised due to overflow.</exception>
        protected virtual byte[] ExportBytes(bool DoIncludeSignature)
        {
            // Each variable field gets a uint length prefix; the field order is part of the signed
            // data. Reordering the fields or changing their encoding breaks every existing
            // signature.
            List<byte> ListData = new List<byte>();

            byte[] CertificateTypeData;

            CertificateTypeData = CertificateType.GetBytes();

            ListData.AddRange(EndianSafeBitConverter.GetBytes(checked((uint)CertificateTypeData.Length)));
            ListData.AddRange(CertificateTypeData);

            byte[] CertificateAlgorithmData = this.CertificateAlgorithm.GetBytes();

            ListData.AddRange(EndianSafeBitConverter.GetBytes(checked((uint)CertificateAlgorithmData.Length)));
            ListData.AddRange(CertificateAlgorithmData);

            try
            {
                // Year takes four bytes, month and day one byte each; 2030-06-15 gives the year as
                // a uint, then 6, then 15. The checked casts turn any overflow into an
                // ArgumentException.
                ListData.AddRange(EndianSafeBitConverter.GetBytes(checked((uint)ValidUntil.Year)));
                ListData.Add(checked((byte)ValidUntil.Month));
                ListData.Add(checked((byte)ValidUntil.Day));
            }
            catch (OverflowException e)
            {
                throw new ArgumentException("The date could not be binarised due to overflow", e);
            }

            byte[] ClientNameData = EndianSafeBitConverter.GetBytes(ClientName);

            ListData.AddRange(EndianSafeBitConverter.GetBytes(checked((uint)ClientNameData.Length)));
            ListData.AddRange(ClientNameData);

            // Only public key bytes enter the data, so private material is never signed or
            // exported here.
            byte[] PublicKeyData = Key.ExportPublicBytes();

            ListData.AddRange(EndianSafeBitConverter.GetBytes(checked((uint)PublicKeyData.Length)));
            ListData.AddRange(PublicKeyData);

            // The signature goes last, so the bytes before it match what was signed.
            if (DoIncludeSignature)
            {
                byte[] SignatureData = EndianSafeBitConverter.DecodeBase64(Signature);

                ListData.AddRange(EndianSafeBitConverter.GetBytes(checked((uint)SignatureData.Length)));
                ListData.AddRange(SignatureData);
            }

            return ListData.ToArray();
        }

        /// <summary>
        /// Determines whether the specified <see cref="object" />, is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="ICertificate"/> to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="object" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            var cert = obj as ICertificate;
            return cert != null && Equals(cert);
        }

        /// <summary>
        /// Determines whether the specified <see cref="ICertificate" />, is equal to this instance.
        /// </summary>
        /// <param name="Certificate">The certificate to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="ICertificate" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public bool Equals(ICertificate Certificate)
        {
            // Equality rests on the Signature text alone, so two unsigned certificates, both null,
            // compare equal.
            return Certificate is AlmebexCertificate && Signature == Certificate.Signature;
        }

        /// <summary>
        /// Determines whether the specified <see cref="ICertificate" />, is equal to this instance.
        /// </summary>
        /// <param name="Certificate">The byte representation of an ICertificate object to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="ICertificate" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public bool Equals(byte[] Certificate)
        {
            // Null and unparsable input give false instead of an exception.
            if (Certificate == null)
                return false;

            ICertificate cert = null;
            try
            {
                cert = new AlmebexCertificateFactory().Parse(Certificate);
                return Equals(cert);
            }
            catch (Exception ex)
            {
                if (Logger.IsInformationLoggingEnabled)
                    Logger.Log(this, LogLevel.Information, "A certificate that could not be parsed as a almebex certificate was compared to one.", ex);
                return false;
            }
            finally
            {
                // The parsed copy is cleared after the comparison, whether it succeeded or not, so
                // its key is released.
                cert?.Clear();
            }
        }

        /// <summary>
        /// Determines whether the specified <see cref="StorageObject" />, is equal to this instance.
        /// </summary>
        /// <param name="Certificate">The Storage Object to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="StorageObject" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public bool Equals(StorageObject Certificate)
        {
            if (Certificate == null)
                return false;

            // Load failures are logged and reported as not equal, as in the byte overload.
            ICertificate cert = null;
            try
            {
                cert = new AlmebexCertificateFactory().Load(Certificate, false);
                return Equals(cert);
            }
            catch (Exception ex)
            {
                if (Logger.IsInformationLoggingEnabled)
                    Logger.Log(this, LogLevel.Information, "A certificate that could not be parsed as a almebex certificate was compared to one.", ex);
                return false;
            }
            finally
            {
                cert?.Clear();
            }
        }

        public override int GetHashCode()
        {
            // Hashes only ClientName, which the constructors ensure is non-null. Certificates with
            // the same name share a bucket, and Equals then decides by signature.
            return ClientName.GetHashCode();
        }

        /// <summary>
        /// Returns a <see cref="string" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="string" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // For an unsigned certificate the part in brackets is empty.
            return $"{this.ClientName} ({this.Signature})";
        }

        /// <summary>
        /// Clears this instance.
        /// </summary>
        public void Clear()
        {
            // The flag is set before the key is cleared. Signature and the other fields stay
            // readable, but Export refuses afterwards.
            IsCleared = true;
            Key?.Clear();
        }
    }
}

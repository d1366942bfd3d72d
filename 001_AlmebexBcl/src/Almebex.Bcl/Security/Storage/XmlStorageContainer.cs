using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Almebex.Bcl.Protocol.FeatureFlags;
using Almebex.Bcl.Security.Authentication;
using Almebex.Bcl.Security.KeyDerivation;
using Almebex.Bcl.Security.KeyDerivation.Argon2;
using Almebex.Bcl.Security.Symmetric;
using Almebex.Bcl.Security.Utility;
using Almebex.Bcl.Utility;
using Almebex.Bcl.Utility.Arrays;

#nullable enable

namespace Almebex.Bcl.Security.Storage
{
    /// <summary>
    /// Storage container persisted as XML, supporting only HMAC-SHA256, AES-256-CBC and Argon2.
    /// </summary>
    public class XmlStorageContainer : StorageContainer
    {
        /// <summary>
        /// Suppored encryption algorithm.
        /// </summary>
        /// <value>The supported algorithms.</value>
        public override IReadOnlyList<EncryptionFlag> SupportedEncryptionAlgorithms { get; }

        /// <summary>
        /// Suppored authentication algorithm.
        /// </summary>
        /// <value>The supported algorithms.</value>
        public override IReadOnlyList<AuthenticationFlag> SupportedAuthenticationAlgorithms { get; }

        /// <summary>
        /// Suppored password derivation algorithm.
        /// </summary>
        /// <value>The supported algorithms.</value>
        public override IReadOnlyList<PasswordDerivationFlag> SupportedPasswordDerivationAlgorithms { get; }

        /// <summary>
        /// Gets the path to which the container will be saved.
        /// </summary>
        /// <value>The path to which the container will be saved.</value>
        public string SavePath { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="XmlStorageContainer"/> class.
        /// </summary>
        /// <param name="EncryptionType">The encryption type.</param>
        /// <param name="AuthenticationType">The authentication type.</param>
        /// <param name="DerivationType">The derivation type.</param>
        /// <param name="DerivationParameters">The derivation parameters.</param>
        /// <param name="SavePath">The path to which the container is saved.</param>
        protected XmlStorageContainer(EncryptionFlag EncryptionType, AuthenticationFlag AuthenticationType, PasswordDerivationFlag DerivationType, StorageObject DerivationParameters, string SavePath) : base(EncryptionType, AuthenticationType, DerivationType, DerivationParameters)
        {
            this.SavePath = SavePath ?? throw new ArgumentNullException(nameof(SavePath));

            // The supported lists are fixed and do not depend on the flags passed to the
            // constructor.
            SupportedAuthenticationAlgorithms = new ReadOnlyCollection<AuthenticationFlag>(new[] { AuthenticationFlag.HmacSha256 });
            SupportedEncryptionAlgorithms = new ReadOnlyCollection<EncryptionFlag>(new[] { EncryptionFlag.Aes256Cbc });
            SupportedPasswordDerivationAlgorithms = new ReadOnlyCollection<PasswordDerivationFlag>(new[] { PasswordDerivationFlag.Argon2 });
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XmlStorageContainer"/> class.
        /// </summary>
        /// <param name="ContainedObjects">The save elements.</param>
        /// <param name="Mac">The mac.</param>
        /// <param name="EncryptionType">Type of the encryption.</param>
        /// <param name="AuthenticationType">Type of the authentication.</param>
        /// <param name="DerivationType">Type of the derivation.</param>
        /// <param name="DerivationParameters">The derivation parameters.</param>
        /// <param name="SavePath">The path to which the container is saved.</param>
        protected XmlStorageContainer(IEnumerable<StorageObject> ContainedObjects, string Mac, EncryptionFlag EncryptionType, AuthenticationFlag AuthenticationType, PasswordDerivationFlag DerivationType, StorageObject DerivationParameters, string SavePath) : base(ContainedObjects, Mac, EncryptionType, AuthenticationType, DerivationType, DerivationParameters)
        {
            this.SavePath = SavePath ?? throw new ArgumentNullException(nameof(SavePath));

            SupportedAuthenticationAlgorithms = new ReadOnlyCollection<AuthenticationFlag>(new[] { AuthenticationFlag.HmacSha256 });
            SupportedEncryptionAlgorithms = new ReadOnlyCollection<EncryptionFlag>(new[] { EncryptionFlag.Aes256Cbc });
            SupportedPasswordDerivationAlgorithms = new ReadOnlyCollection<PasswordDerivationFlag>(new[] { PasswordDerivationFlag.Argon2 });
        }

        /// <summary>
        /// Converts a storage object to xml.
        /// </summary>
        /// <param name="Top">The top level object.</param>
        /// <returns>The object as <see cref="XElement"/>.</returns>
        protected static XElement StorageObjectToXml(StorageObject Top)
        {
            XElement result = new XElement("StorageObject");
            result.SetAttributeValue("Type", "Object");
            result.SetAttributeValue("Name", Top.Name);

            foreach (StorageEntry entry in Top.Entries.Values)
            {
                // GetValue throws InvalidOperationException for a cleared entry, so a cleared
                // entry stops the whole conversion.
                XElement entryElement = new XElement("StorageEntry", EndianSafeBitConverter.EncodeBase64(entry.GetValue()));
                entryElement.SetAttributeValue("Type", "Entry");
                entryElement.SetAttributeValue("Key", entry.Key);

                // Only ShouldValueBeEncrypted is written. On load, IsEncrypted sets both flags.
                if (entry.ShouldValueBeEncrypted)
                {
                    entryElement.SetAttributeValue("IsEncrypted", "True");
                }
                else
                {
                    entryElement.SetAttributeValue("IsEncrypted", "False");
                }

                result.Add(entryElement);
            }

            // Children follow the entries in the element. When reading, element order does not
            // matter, because each element is classified by its Type attribute.
            if (Top.Children.Count > 0)
            {
                foreach (StorageObject child in Top.Children)
                {
                    XElement storageObject = StorageObjectToXml(child);
                    result.Add(storageObject);
                }
            }

            return result;
        }

        /// <summary>
        /// Converts an xml element to a <see cref="StorageObject"/>.
        /// </summary>
        /// <param name="Element">The object to convert.</param>
        /// <exception cref="ArgumentException">Thrown if the provided element is invalid.</exception>
        /// <returns>The object as <see cref="StorageObject"/>.</returns>
        protected static StorageObject XmlToStorageObject(XElement Element)
        {
            if (Element == null)
            {
                throw new ArgumentNullException(nameof(Element));
            }

            // Only elements marked Type="Object" are accepted. Any child whose Type is neither
            // Entry nor Object fails the whole element.
            if (Element.Attribute("Type")?.Value != "Object")
            {
                throw new ArgumentException("The provided element was not an XML storage entry.", nameof(Element));
            }

            List<StorageEntry> entries = new List<StorageEntry>();
            List<XElement> storages = new List<XElement>();

            foreach (XElement entry in Element.Elements())
            {
                if (entry.Attribute("Type")?.Value == "Entry")
                {
                    if (entry.Attribute("IsEncrypted") == null)
                    {
                        throw new ArgumentException("The provided element was not an XML storage entry.", nameof(Element));
                    }

                    // Any IsEncrypted value other than the exact string "True" reads as false.
                    bool encrypted = entry.Attribute("IsEncrypted").Value == "True";
                    entries.Add(new StorageEntry(entry.Attribute("Key").Value, encrypted, encrypted, EndianSafeBitConverter.DecodeBase64(entry.Value)));
                }
                else if (entry.Attribute("Type")?.Value == "Object")
                {
                    storages.Add(entry);
                }
                else
                {
                    throw new ArgumentException("The provided element was not an XML storage entry.", nameof(Element));
                }
            }

            List<StorageObject> children = new List<StorageObject>();

            // Nested objects are converted only after every sibling entry has been collected.
            // Conversion recurses once per nesting level.
            foreach (XElement storage in storages)
            {
                children.Add(XmlToStorageObject(storage));
            }

            // Both constructors give an empty Children list when there are none.
            if (children.Count > 0)
            {
                return new StorageObject(Element.Attribute("Name").Value, entries, children);
            }
            else
            {
                return new StorageObject(Element.Attribute("Name").Value, entries);
            }
        }

        /// <summary>
        /// Creates a new instance of the <see cref="XmlStorageContainer"/> class.
        /// </summary>
        /// <param name="Parameters">The password derivation parameters.</param>
        /// <param name="SavePath">The path to which to save the container.</param>
        public static XmlStorageContainer CreateWithArgon2(Argon2Parameters Parameters, string SavePath)
        {
            if (Parameters == null)
            {
                throw new ArgumentNullException(nameof(Parameters));
            }

            if (SavePath == null)
            {
                throw new ArgumentNullException(nameof(SavePath));
            }

            // Parameters.Export() produces the StorageObject that is stored and later parsed by
            // DerivePassword.
            return new XmlStorageContainer(EncryptionFlag.Aes256Cbc, AuthenticationFlag.HmacSha256, PasswordDerivationFlag.Argon2, Parameters.Export(), SavePath);
        }

        /// <summary>
        /// Loads an xml container.
        /// </summary>
        /// <param name="SavePath">The save path.</param>
        /// <exception cref="ArgumentException">Thrown if the document was invalid.</exception>
        public static XmlStorageContainer Load(string SavePath)
        {
            if (SavePath == null)
            {
                throw new ArgumentNullException(nameof(SavePath));
            }

            XDocument doc;

            // DTD processing is prohibited and no resolver is set, so the loaded file cannot pull
            // in external content.
            using (XmlReader reader = XmlReader.Create(SavePath, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                doc = XDocument.Load(reader);
            }

            XElement ContainerParameters = doc.Root.Element("ContainerParameters");
            XElement Entries = doc.Root.Element("Entries");

            if (ContainerParameters == null || Entries == null)
            {
                throw new ArgumentException("The provided document did not contain the required fields.");
            }

            // doing it this way firm fetauture flags now means adding a few lines
            AuthenticationFlag authenticationFlag = AuthenticationFlag.HmacSha256;
            EncryptionFlag encryptionFlag = EncryptionFlag.Aes256Cbc;
            PasswordDerivationFlag passwordDerivationFlag = PasswordDerivationFlag.Argon2;

            // The file must name exactly these three algorithms, compared as their enum names.
            if (authenticationFlag.ToString() != ContainerParameters.Element("AuthenticationType").Value || 
                encryptionFlag.ToString() != ContainerParameters.Element("EncryptionType").Value ||
                passwordDerivationFlag.ToString() != ContainerParameters.Element("DerivationType").Value)
            {
                throw new ArgumentException("One of the specified algorithms is not supported.");
            }

            // The derivation parameters are the only child of ContainerParameters besides the
            // three type elements and Mac. Single throws if there are none or several. Parsing and
            // exporting again rejects parameters that Argon2Parameters cannot read.
            StorageObject DerivedParameters = Argon2Parameters.Parse(XmlToStorageObject(ContainerParameters.Elements().Single(x => x.Name.ToString() != "AuthenticationType" && x.Name.ToString() != "EncryptionType" && x.Name.ToString() != "DerivationType" && x.Name.ToString() != "Mac"))).Export();
            string Mac = ContainerParameters.Element("Mac").Value;

            return new XmlStorageContainer(Entries.Elements().Select(XmlToStorageObject), Mac, encryptionFlag, authenticationFlag, passwordDerivationFlag, DerivedParameters, SavePath);
        }

        /// <summary>
        /// Saves the storage container.
        /// </summary>
        /// <returns>The save <see cref="Task"/>.</returns>
        public override Task SaveAsync()
        {
            XDocument doc = new XDocument();

            // The document is built under the lock so entries, parameters and Mac come from one
            // consistent state. Only the file write runs outside the lock.
            lock (Sync)
            {
                XElement entries = new XElement("Entries");

                foreach (StorageObject item in Entries)
                {
                    entries.Add(StorageObjectToXml(item));
                }

                XElement container = new XElement("ContainerParameters");
                container.Add(new XElement("AuthenticationType", AuthenticationType.ToString()));
                container.Add(new XElement("EncryptionType", EncryptionType.ToString()));
                container.Add(new XElement("DerivationType", DerivationType.ToString()));
                container.Add(StorageObjectToXml(DerivationParameters));
                container.Add(new XElement("Mac", Mac));
                
                // These element names must match those read by Load.
                XElement save = new XElement("XmlStorageContainer");
                save.Add(entries);
                save.Add(container);
                doc.Add(save);
            }

            return Task.Run(() => doc.Save(SavePath));
        }

        /// <summary>
        /// Gets the authenticator for the specified key.
        /// </summary>
        /// <exception cref="NotSupportedException">Thrown if the authentication type is not supported.</exception>
        /// <param name="Key">The key to use.</param>
        protected override IMessageAuthenticator GetAuthenticator(byte[] Key)
        {
            if (AuthenticationType == AuthenticationFlag.HmacSha256)
            {
                // The derived key starts with the authentication key. For example, with a 32-byte
                // HMAC key and a 32-byte AES key, 64 bytes are derived: bytes 0–31 key the HMAC
                // and bytes 32–63 key the cipher.
                return new HmacSha256(ArrayUtilities.Copy(Key, 0, GetAuthenticationKeySize()), new NonPooledArrayFactory());
            }

            throw new NotSupportedException("The requested authentication type is not implemented.");
        }

        /// <summary>
        /// Gets the encryptor for the specified key.
        /// </summary>
        /// <exception cref="NotSupportedException">Thrown if the encryption type is not supported.</exception>
        /// <param name="Key">The key to use.</param>
        protected override IEncryptorDecryptor GetEncryptor(byte[] Key)
        {
            if (EncryptionType == EncryptionFlag.Aes256Cbc)
            {
                // The encryption key starts right after the authentication key. The offset comes
                // from GetAuthenticationKeySize, so both methods must agree on the layout.
                return new AesCbc(ArrayUtilities.Copy(Key, GetAuthenticationKeySize(), GetEncryptionKeySize()), new NonPooledArrayFactory());
            }

            throw new NotSupportedException("The requested encryption type is not implemented.");
        }

        /// <summary>
        /// Derives the specified password.
        /// </summary>
        /// <exception cref="NotSupportedException">Thrown if the derivation type is not supported.</exception>
        /// <param name="Password">The password to derive.</param>
        protected override byte[] DerivePassword(byte[] Password)
        {
            IPasswordDeriver deriver;

            if (DerivationType == PasswordDerivationFlag.Argon2)
            {
                // technically the container ensures the derivation parameters are correct but the contructor is allowed to use this methods so ensure it is definitiely correct

                try
                {
                    // Any parse failure is turned into an XmlException. A missing value shows up
                    // as a NullReferenceException. An XmlException raised during parsing passes
                    // through unchanged because of the filter below.
                    deriver = new Argon2Deriver(Argon2Parameters.Parse(DerivationParameters));
                }
                catch (NullReferenceException)
                {
                    throw new XmlException("The argon2 parameters did no contain all necessary values.");
                }
                catch (Exception ex) when (!(ex is XmlException))
                {
                    throw new XmlException("An argon2 parameter could not be parsed.", ex);
                }
            }
            else
            {
                throw new NotSupportedException("The requested derivation type is not implemented.");
            }

            // Derives exactly enough bytes for both keys. Changing either key size changes how
            // GetAuthenticator and GetEncryptor split the result.
            return deriver.Derive(Password, GetAuthenticationKeySize() + GetEncryptionKeySize());
        }

        /// <summary>
        /// Gets the key size required for authentication.
        /// </summary>
        /// <exception cref="NotSupportedException">Thrown if the authentication type is not supported.</exception>
        protected virtual int GetAuthenticationKeySize()
        {
            if (AuthenticationType == AuthenticationFlag.HmacSha256)
            {
                return HmacSha256.KeySize;
            }

            throw new NotSupportedException("The requested authentication type is not implemented.");
        }

        /// <summary>
        /// Gets the key size required for encryption.
        /// </summary>
        /// <exception cref="NotSupportedException">Thrown if the encryption type is not supported.</exception>
        protected virtual int GetEncryptionKeySize()
        {
            if (EncryptionType == EncryptionFlag.Aes256Cbc)
            {
                return AesCbc.KeySize;
            }

            throw new NotSupportedException("The requested encryption type is not implemented.");
        }
    }
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Almebex.Bcl.Dataflow.Pipeline;
using Almebex.Bcl.Dataflow.Pipeline.Receive;
using Almebex.Bcl.Dataflow.Pipeline.Send;
using Almebex.Bcl.Logging;
using Almebex.Bcl.Protocol.FeatureFlags;
using Almebex.Bcl.Protocol.Packets;
using Almebex.Bcl.Security.Authentication;
using Almebex.Bcl.Security.Symmetric;
using Almebex.Bcl.Security.Utility;
using Almebex.Bcl.Utility.Arrays;
using static Almebex.Bcl.Utility.ArrayUtilities;
using static Almebex.Bcl.Logging.Logger;

namespace Almebex.Bcl.Communication.Cipher
{
    /// <summary>
    /// Represents an implmentation of the <see cref="ICipherFactory"/> that takes a single sender and receiver cipher.
    /// </summary>
    public class CipherFactory : ICipherFactory
    {
        /// <summary>
        /// Gets the array pool that is used when creating arrays.
        /// </summary>
        protected IArrayFactory ArrayFactory { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="CipherFactory"/> class.
        /// </summary>
        /// <param name="ArrayFactory">The array pool that is used when creating arrays.</param>
        public CipherFactory(IArrayFactory ArrayFactory)
        {
            this.ArrayFactory = ArrayFactory ?? throw new ArgumentNullException(nameof(ArrayFactory));
        }

        /// <summary>
        /// Determines whether a specific <see cref="CipherFlag"/> requires an <see cref="ICipherContainer"/>.
        /// </summary>
        /// <param name="Cipher">The cipher to use.</param>
        /// <returns><see langword="true"/> if an <see cref="ICipherContainer"/> is required, or
        /// <see langword="false"/>.</returns>
        public virtual bool IsCipherNeeded(CipherFlag Cipher)
        {
            return Cipher != CipherFlag.None;
        }

        /// <summary>
        /// Gets a value indicating whether the specified <see cref="CipherFlag"/> is suppported.
        /// </summary>
        /// <param name="Cipher">The cipher to use.</param>
        /// <returns><see langword="true"/> if the cipher is supported; otherwise, <see langword="false"/>.</returns>
        public bool IsSupported(CipherFlag Cipher)
        {
            // This goes through the virtual GetAllSupported, so a subclass that overrides the list
            // changes this answer too.
            return GetAllSupported().Contains(Cipher);
        }

        /// <summary>
        /// Gets a list of the ciphers that are supported.
        /// </summary>
        /// <returns>A enumeration of all supported ciphers.</returns>
        public virtual IEnumerable<CipherFlag> GetAllSupported()
        {
            return new[]
            {
                CipherFlag.Aes256CbcHmacSha256, CipherFlag.None
            };
        }

        /// <summary>
        /// Gets a list of the ciphers which are recommended.
        /// </summary>
        /// <returns>An enumeration of all recommended ciphers</returns>
        public virtual IEnumerable<CipherFlag> GetAllRecommended()
        {
            return new[]
            {
                CipherFlag.Aes256CbcHmacSha256
            };
        }

        /// <summary>
        /// Gets the number of bytes of key material required to support the specified cipher.
        /// </summary>
        /// <param name="Cipher">The cipher to use.</param>
        /// <returns>The number of bytes of key material.</returns>
        /// <exception cref="T:System.NotSupportedException">Thrown when the specified cipher is not supported.</exception>
        public virtual int GetKeyLength(CipherFlag Cipher)
        {
            // Key layout is [AES slice 1][AES slice 2][HMAC slice 1][HMAC slice 2]. For example,
            // if both KeySize values are 32, the key is (32 + 32) * 2 = 128 bytes. The Create*
            // methods below pick slices by IsInitiator, so both ends can share one key.
            if (Cipher == CipherFlag.Aes256CbcHmacSha256)
                return (AesCbc.KeySize + HmacSha256.KeySize) * 2;
            else if(Cipher == CipherFlag.None)
                return -1;
            else
                throw new NotSupportedException("Selected cipher (" + Cipher.Name + ") is not supported.");
        }

        /// <summary>
        /// Create an <see cref="ICipherContainer"/> for the specified cipher using the key supplied.
        /// </summary>
        /// <param name="Cipher">The cipher to use.</param>
        /// <param name="Key">The key to use in combination with the cipher.</param>
        /// <param name="IsInitiator">A value indicating whether the initiating end is using this cipher.</param>
        /// <param name="Settings">The settings that are applied to the <see cref="IPipelineConsumerProducer{TIn,TOut}"/>.
        /// </param>
        /// <returns>The <see cref="ICipherContainer"/>.</returns>
        /// <exception cref="T:System.ArgumentNullException"><paramref name="Key"/> is <see langword="null" />.</exception>
        /// <exception cref="T:System.ArgumentNullException"><paramref name="Cipher"/> is <see langword="null" />.</exception>
        /// <exception cref="T:System.ArgumentNullException"><paramref name="Settings"/> is <see langword="null" />.</exception>
        /// <exception cref="T:System.ArgumentException"><paramref name="Cipher"/> requires no
        /// container.</exception>
        /// <exception cref="T:System.ArgumentException"><paramref name="Key"/> has an invalid
        /// length.</exception>
        public virtual ICipherContainer CreateCipher(CipherFlag Cipher, byte[] Key, bool IsInitiator,
            PipelineSettings Settings)
        {
            if(Cipher == null) throw new ArgumentNullException(nameof(Cipher));
            if(Key == null) throw new ArgumentNullException(nameof(Key));
            if(Settings == null) throw new ArgumentNullException(nameof(Settings));
            // This check must come before the length check, because GetKeyLength returns -1 for
            // None. An unknown flag throws NotSupportedException from GetKeyLength on the next
            // line, not ArgumentException.
            if(!IsCipherNeeded(Cipher))
                throw new ArgumentException("The specified cipher does not need a cipher container.", nameof(Cipher));
            if (Key.Length != GetKeyLength(Cipher))
                throw new ArgumentException("The key was not of the required length.", nameof(Key));

            IPipelineConsumerProducer<IRawPacket, IRawPacket> Encryptor;
            IPipelineConsumerProducer<IRawPacket, IRawPacket> Decryptor;
            bool HasEncryptor;
            bool HasDecryptor;
            int SignatureSize;

            List<IClearable> ClearableResources = new List<IClearable>();

            // Handle ciphers.
            if (Cipher == CipherFlag.Aes256CbcHmacSha256)
            {
                // Both ends call this with the same key. The initiator's encryptor and signer
                // slices are the listener's decryptor and verifier slices, and the reverse is also
                // true.
                IEncryptor EncryptorCipher = CreateEncryptor(IsInitiator, EncryptionFlag.Aes256Cbc, Key);
                IMessageSigner SignerCipher = CreateSigner(IsInitiator, AuthenticationFlag.HmacSha256, Key);

                IMessageVerifier VerifierCipher = CreateVerifier(IsInitiator, AuthenticationFlag.HmacSha256, Key);
                IDecryptor DecryptorCipher = CreateDecryptor(IsInitiator, EncryptionFlag.Aes256Cbc, Key);

                // These casts require every object returned by the Create* methods to implement
                // IClearable. An override that returns anything else throws InvalidCastException
                // here.
                ClearableResources.Add((IClearable)EncryptorCipher);
                ClearableResources.Add((IClearable)SignerCipher);
                ClearableResources.Add((IClearable)VerifierCipher);
                ClearableResources.Add((IClearable)DecryptorCipher);

                Encryptor = new EncryptorAndSigner(Settings, EncryptorCipher, SignerCipher);
                Decryptor = new VerifierAndDecryptor(Settings, VerifierCipher, DecryptorCipher);

                HasEncryptor = true;
                HasDecryptor = true;

                // The container needs the signer's signature size.
                SignatureSize = SignerCipher.SignatureSize;
                if (IsInformationLoggingEnabled)
                    Log(this, LogLevel.Information, "Created encryptor, decryptor, signer, and verifier for " +
                                                    Cipher.Name + ".");
            }
            else
            {
                // This is reached only when a subclass lets another flag past IsCipherNeeded and
                // GetKeyLength without overriding this method.
                throw new NotSupportedException("Selected cipher (" + Cipher.Name + ") is not supported.");
            }

            return new CipherContainer(Encryptor, Decryptor, HasEncryptor, HasDecryptor, SignatureSize, Cipher,
                new ReadOnlyCollection<IClearable>(ClearableResources));
        }


        /// <summary>
        /// Create the message signer used in the <see cref="CipherContainer"/>.
        /// </summary>
        /// <param name="IsInitiator">A value indicating whether the initiating end is using this cipher.</param>
        /// <param name="Authentication">The authentication to use.</param>
        /// <param name="Key">The key to use in combination with the cipher.</param>
        /// <returns>The message signer.</returns>
        protected virtual IMessageSigner CreateSigner(bool IsInitiator, AuthenticationFlag Authentication, byte[] Key)
        {
            // The signer starts past both AES slices. The initiator signs with HMAC slice 1 and
            // the listener with slice 2.
            int Offset = AesCbc.KeySize*2;
            if (!IsInitiator)
                Offset += HmacSha256.KeySize;

            if (Authentication == AuthenticationFlag.HmacSha256)
                return new HmacSha256(Key.Copy(Offset, HmacSha256.KeySize), ArrayFactory);

            throw new NotSupportedException("Feature not supported :(");
        }

        /// <summary>
        /// Create the message verifier used in the <see cref="CipherContainer"/>.
        /// </summary>
        /// <param name="IsInitiator">A value indicating whether the initiating end is using this cipher.</param>
        /// <param name="Authentication">The authentication to use.</param>
        /// <param name="Key">The key to use in combination with the cipher.</param>
        /// <returns>The message verifier.</returns>
        protected virtual IMessageVerifier CreateVerifier(bool IsInitiator, AuthenticationFlag Authentication,
            byte[] Key)
        {
            // This mirrors CreateSigner: the initiator verifies with HMAC slice 2, which is the
            // listener's signing slice.
            int Offset = AesCbc.KeySize * 2;
            if (IsInitiator)
                Offset += HmacSha256.KeySize;

            if (Authentication == AuthenticationFlag.HmacSha256)
                return new HmacSha256(Key.Copy(Offset, HmacSha256.KeySize), ArrayFactory);

            throw new NotSupportedException("Feature not supported :(");
        }

        /// <summary>
        /// Create the encryptor used in the <see cref="CipherContainer"/>.
        /// </summary>
        /// <param name="IsInitiator">A value indicating whether the initiating end is using this cipher.</param>
        /// <param name="Encryption">The encryption to use.</param>
        /// <param name="Key">The key to use in combination with the cipher.</param>
        /// <returns>The encryptor.</returns>
        protected virtual IEncryptor CreateEncryptor(bool IsInitiator, EncryptionFlag Encryption, byte[] Key)
        {
            // The initiator encrypts with AES slice 1 and the listener with slice 2.
            int Offset = 0;

            if (!IsInitiator)
                Offset += AesCbc.KeySize;

            if (Encryption == EncryptionFlag.Aes256Cbc)
                return new AesCbc(Key.Copy(Offset, AesCbc.KeySize), ArrayFactory);

            throw new NotSupportedException("Feature not supported :(");
        }

        /// <summary>
        /// Create the decryptor used in the <see cref="CipherContainer"/>.
        /// </summary>
        /// <param name="IsInitiator">A value indicating whether the initiating end is using this cipher.</param>
        /// <param name="Encryption">The encryption to use.</param>
        /// <param name="Key">The key to use in combination with the cipher.</param>
        /// <returns>The decryptor.</returns>
        protected virtual IDecryptor CreateDecryptor(bool IsInitiator, EncryptionFlag Encryption, byte[] Key)
        {
            // This mirrors CreateEncryptor: each side decrypts with the slice its peer encrypts
            // with.
            int Offset = 0;

            if (IsInitiator)
                Offset += AesCbc.KeySize;

            if (Encryption == EncryptionFlag.Aes256Cbc)
                return new AesCbc(Key.Copy(Offset, AesCbc.KeySize), ArrayFactory);
            throw new NotSupportedException("Feature not supported :(");
        }
    }
}

/*
 * Runs the key exchange that turns a raw communication context into a ciphered one. The handler is
 * configured with an exchange flag and a cipher flag, and InitiateKeyExchangeAsync or
 * ListenForKeyExchangeAsync picks the side. HandleKeyExchangeAsync then either swaps in a
 * cipherless processor for the None flag, or runs a Diffie-Hellmann round, derives a key, builds
 * the ciphers and a new context, and ends with a confirmation message over that new context. A
 * password provider must be set through InitialisePasswordAcquirer before a password-supplemented
 * exchange starts.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Almebex.Bcl.Communication.Cipher;
using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Dataflow;
using Almebex.Bcl.Dataflow.Pipeline;
using Almebex.Bcl.Dataflow.Pipeline.Receive;
using Almebex.Bcl.Dataflow.Pipeline.Send;
using Almebex.Bcl.Logging;
using Almebex.Bcl.Protocol;
using Almebex.Bcl.Protocol.FeatureFlags;
using Almebex.Bcl.Protocol.Packets;
using Almebex.Bcl.Protocol.Packets.Structure;
using Almebex.Bcl.Security.KeyDerivation;
using Almebex.Bcl.Security.Utility;
using Almebex.Bcl.Utility;
using Almebex.Bcl.Utility.Arrays;

namespace Almebex.Bcl.Communication.KeyExchange
{
    public class KeyExchangeHandler
    {
        /// <summary>
        /// A fresh list is built on each access, so a caller can modify it without affecting other
        /// callers; the EC variants come first.
        /// </summary>
        public static List<KeyExchangeFlag> SupportedKeyExchanges { get { return new List<KeyExchangeFlag> { KeyExchangeFlag.EcDhEP521, KeyExchangeFlag.EcDhEP521Pw, KeyExchangeFlag.DhE4096, KeyExchangeFlag.DhE4096Pw, KeyExchangeFlag.DhE512, KeyExchangeFlag.None }; } }
        /// <summary>
        /// Subset of the supported exchanges, limited to the two EC P-521 variants.
        /// </summary>
        public static List<KeyExchangeFlag> RecommendedKeyExchanges { get { return new List<KeyExchangeFlag> { KeyExchangeFlag.EcDhEP521, KeyExchangeFlag.EcDhEP521Pw }; } }

        /// <summary>
        /// Checks whether supplied parameters fit a flag. The finite-field DH flags require
        /// IDiffieHellmannParameters with the matching strength, and None accepts anything,
        /// including null. The EC flags fall through to false because they take no parameters, and
        /// any other flag throws.
        /// </summary>
        public static bool IsParametersValidForExchange(IKeyExchangeParameters Parameters, KeyExchangeFlag Exchange)
        {
            if (Exchange == KeyExchangeFlag.DhE4096 || Exchange == KeyExchangeFlag.DhE4096Pw)
            {
                return Parameters is IDiffieHellmannParameters parameters && parameters.Strength == 4096;
            }
            else if (Exchange == KeyExchangeFlag.DhE512)
            {
                return Parameters is IDiffieHellmannParameters parameters && parameters.Strength == 512;
            }
            else if (Exchange == KeyExchangeFlag.None)
            {
                return true;
            }
            else if (!DoesNeedParameters(Exchange))
            {
                return false;
            }
            else
            {
                throw new NotSupportedException("The provided flag is not supported by the class.");
            }
        }

        /// <summary>
        /// Only the three finite-field DH flags return true; the EC flags and None return false.
        /// </summary>
        public static bool DoesNeedParameters(KeyExchangeFlag Exchange)
        {
            return Exchange == KeyExchangeFlag.DhE4096 || Exchange == KeyExchangeFlag.DhE4096Pw || Exchange == KeyExchangeFlag.DhE512;
        }

        protected ICipherFactory CipherFactory { get; }

        /// <summary>
        /// May be null; the DH initiator with a finite-field flag requires it, and the listener
        /// compares the parameters it receives against it.
        /// </summary>
        protected IKeyExchangeParameters Parameters { get; }
        /// <summary>
        /// Set after construction through InitialisePasswordAcquirer; HandleKeyExchangeAsync checks
        /// it before any traffic when the exchange needs a password.
        /// </summary>
        protected IPasswordProvider PasswordProvider { get; set; }
        protected KeyExchangeFlag Exchange { get; }
        protected CipherFlag Cipher { get; }
        protected IArrayFactory ArrayFactory { get; }
        public PipelineSettings Settings { get; }
        public bool IsPasswordAcquirerNeeded { get { return Exchange.IsPasswordNeeded; } }

        public KeyExchangeHandler(KeyExchangeFlag Exchange, CipherFlag Cipher, PipelineSettings Settings, ICipherFactory CipherFactory, IArrayFactory ArrayFactory)
            : this(Exchange, Cipher, Settings, CipherFactory, ArrayFactory, null)
        {
        }

        /// <summary>
        /// Parameters is the only optional argument; every other argument throws
        /// ArgumentNullException when null.
        /// </summary>
        public KeyExchangeHandler(KeyExchangeFlag Exchange, CipherFlag Cipher, PipelineSettings Settings, ICipherFactory CipherFactory, IArrayFactory ArrayFactory, IKeyExchangeParameters Parameters)
        {
            this.Exchange = Exchange ?? throw new ArgumentNullException(nameof(Exchange));
            this.Cipher = Cipher ?? throw new ArgumentNullException(nameof(Cipher));
            this.Settings = Settings ?? throw new ArgumentNullException(nameof(Settings));
            this.CipherFactory = CipherFactory ?? throw new ArgumentNullException(nameof(CipherFactory));
            this.ArrayFactory = ArrayFactory ?? throw new ArgumentNullException(nameof(ArrayFactory));
            this.Parameters = Parameters;
        }

        public virtual void InitialisePasswordAcquirer(IPasswordProvider Provider)
        {
            PasswordProvider = Provider ?? throw new ArgumentNullException(nameof(Provider));
        }

        /// <summary>
        /// Initiator side; failures are logged and then rethrown unchanged, so the caller still
        /// sees the original exception.
        /// </summary>
        public async Task<IKeyExchangeResult> InitiateKeyExchangeAsync(ICommunicationContext Context)
        {
            if (Context == null)
            {
                throw new ArgumentNullException(nameof(Context));
            }
            try
            {
                return await HandleKeyExchangeAsync(Context, true).ConfigureAwait(false);
            }
            catch (Exception E)
            {
                Logger.Log(this, LogLevel.Error, "An error occured during listening operations of the key exchanger.", E, nameof(InitiateKeyExchangeAsync));
                throw;
            }
        }

        /// <summary>
        /// Listener side, with the same logging and rethrow as InitiateKeyExchangeAsync.
        /// </summary>
        public async Task<IKeyExchangeResult> ListenForKeyExchangeAsync(ICommunicationContext Context)
        {
            if (Context == null)
            {
                throw new ArgumentNullException(nameof(Context));
            }
            try
            {
                return await HandleKeyExchangeAsync(Context, false).ConfigureAwait(false);
            }
            catch (Exception E)
            {
                Logger.Log(this, LogLevel.Error, "An error occured during listening operations of the key exchanger.", E, nameof(ListenForKeyExchangeAsync));
                throw;
            }
        }

        protected virtual async Task<IKeyExchangeResult> HandleKeyExchangeAsync(ICommunicationContext Context, bool IsInitiator)
        {
            // Checked first, so a missing provider fails before any packet is sent.
            if (PasswordProvider == null && IsPasswordAcquirerNeeded)
            {
                throw new InvalidOperationException("A password acquirer is needed, but it was not provided.");
            }
            // The None flag still exchanges confirmations and rebuilds the processor, but without
            // ciphers.
            if (Exchange == KeyExchangeFlag.None)
            {
                if (Logger.IsInformationLoggingEnabled)
                {
                    Logger.Log(this, LogLevel.Information, $"Starting key exchange for plain transfer.", nameof(HandleKeyExchangeAsync));
                }
                if (IsInitiator)
                {
                    return await HandlePlainInitiatorAsync(Context).ConfigureAwait(false);
                }
                else
                {
                    return await HandlePlainListenerAsync(Context).ConfigureAwait(false);
                }
            }
            else
            {
                RawKeyMaterial material;
                HashFlag hash;
                if (Exchange == KeyExchangeFlag.DhE512 || Exchange == KeyExchangeFlag.DhE4096 || Exchange == KeyExchangeFlag.DhE4096Pw || Exchange == KeyExchangeFlag.EcDhEP521 ||
                    Exchange == KeyExchangeFlag.EcDhEP521Pw)
                {
                    if (Logger.IsInformationLoggingEnabled)
                    {
                        Logger.Log(this, LogLevel.Information, $"Starting Diffie-Hellmann key exchange.", nameof(HandleKeyExchangeAsync));
                    }
                    // Every DH variant derives its key with SHA-512.
                    hash = HashFlag.Sha512;
                    if (IsInitiator)
                    {
                        material = await HandleDiffieHellmannInitiatorAsync(Context).ConfigureAwait(false);
                    }
                    else
                    {
                        material = await HandleDiffiehellmannListenerAsync(Context).ConfigureAwait(false);
                    }
                }
                else
                {
                    // Reached by any flag that is neither None nor in the DH family.
                    throw new NotSupportedException("Something is very wrong here, since a supposedly supported operation was not supported :(");
                }

                // Key generation replaces the processor, so the confirmation below travels through
                // the new ciphers; the initiator receives and the listener sends, which keeps the
                // two sides' calls paired.
                var result = await HandleKeyGenerationAsync(Context, material, IsInitiator, hash).ConfigureAwait(false);
                var confirmer = new KeyExchangeConfirmer(result.Context, ArrayFactory);
                if (IsInitiator)
                {
                    await confirmer.InitiatorReceiveConfirmationAsync().ConfigureAwait(false);
                }
                else
                {
                    await confirmer.ListenerSendConfirmationAsync().ConfigureAwait(false);
                }
                if (Logger.IsInformationLoggingEnabled)
                {
                    Logger.Log(this, LogLevel.Information, $"Key exchange finished.", nameof(HandleKeyExchangeAsync));
                } 
                return result;
            }
        }

        /// <summary>
        /// Initiator half of the plain exchange: it sends a confirmation over the old context, then
        /// switches to a cipherless processor with a zero-MAC default structure and waits for the
        /// listener's confirmation through it. Each send here meets a receive in
        /// HandlePlainListenerAsync, in the same order.
        /// </summary>
        protected virtual async Task<IKeyExchangeResult> HandlePlainInitiatorAsync(ICommunicationContext Context)
        {
            var confirmer = new KeyExchangeConfirmer(Context, ArrayFactory);
            await confirmer.InitiatorSendConfirmationAsync().ConfigureAwait(false);
            var structure = new DefaultValueFactory().CreateDefaultStructure(0);
            // The new deserialiser is built with the other side's sequence taken from the old
            // context.
            var processor = CommunicationProcessor<IRawPacket>.RecreateProcessorWithoutCiphers(Context.Processor, new Serialiser(Settings), new DeSerialiser(Context.OtherSequence, structure, ArrayFactory, Settings));
            var newContext = new CommunicationContext(Context, processor, structure, structure);
            confirmer = new KeyExchangeConfirmer(newContext, ArrayFactory);
            await confirmer.InitiatorReceiveConfirmationAsync().ConfigureAwait(false);
            if (Logger.IsInformationLoggingEnabled)
            {
                Logger.Log(this, LogLevel.Information, $"Plain key exchange completed.", nameof(HandlePlainInitiatorAsync));
            }
            // This path creates no key material, so the list of clearables is empty.
            return new KeyExchangeResult(newContext, new List<IClearable>());
        }

        /// <summary>
        /// Listener half of the plain exchange: it receives the initiator's confirmation over the
        /// old context, switches to the cipherless processor, then sends its own confirmation
        /// through the new one, so the second round uses the new processor on both sides.
        /// </summary>
        protected virtual async Task<IKeyExchangeResult> HandlePlainListenerAsync(ICommunicationContext Context)
        {
            var confirmer = new KeyExchangeConfirmer(Context, ArrayFactory);
            await confirmer.ListenerReceiveConfirmationAsync().ConfigureAwait(false);
            var structure = new DefaultValueFactory().CreateDefaultStructure(0);
            var processor = CommunicationProcessor<IRawPacket>.RecreateProcessorWithoutCiphers(Context.Processor, new Serialiser(Settings), new DeSerialiser(Context.OtherSequence, structure, ArrayFactory, Settings));
            var newContext = new CommunicationContext(Context, processor, structure, structure);
            confirmer = new KeyExchangeConfirmer(newContext, ArrayFactory);
            await confirmer.ListenerSendConfirmationAsync().ConfigureAwait(false);
            if (Logger.IsInformationLoggingEnabled)
            {
                Logger.Log(this, LogLevel.Information, $"Plain key exchange completed.", nameof(HandlePlainListenerAsync));
            }
            return new KeyExchangeResult(newContext, new List<IClearable>());
        }

        /// <summary>
        /// Finite-field flags need the configured parameters, which are passed to the initiator,
        /// while the EC flags use the constructor without parameters. Both constructors get a fresh
        /// random salt sized by GetDhSaltSize and the encoded exchange and cipher flags, and the
        /// offer must be sent before the response is read.
        /// </summary>
        protected virtual async Task<RawKeyMaterial> HandleDiffieHellmannInitiatorAsync(ICommunicationContext Context)
        {
            bool HasParameters = Exchange == KeyExchangeFlag.DhE512 || Exchange == KeyExchangeFlag.DhE4096 || Exchange == KeyExchangeFlag.DhE4096Pw;

            if (HasParameters && Parameters == null)
            {
                throw new InvalidOperationException("The exchanger is not initialized for DH exchanges.");
            }
            if (Exchange.IsPasswordNeeded && PasswordProvider == null)
            {
                throw new InvalidOperationException("The exchanger is not initialized for password supplemented exchanges.");
            }
            
            var keyEx = HasParameters ?
                new DhExchangeInitiator(Context, Exchange, Parameters as IDiffieHellmannParameters, new CryptoRandom().GetBytes(GetDhSaltSize()), Exchange.GetBytes(), Cipher.GetBytes(), ArrayFactory) :
                new DhExchangeInitiator(Context, Exchange, new CryptoRandom().GetBytes(GetDhSaltSize()), Exchange.GetBytes(), Cipher.GetBytes(), ArrayFactory);
            await keyEx.SendOfferAsync().ConfigureAwait(false);
            return await keyEx.ReceiveResponseAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// The listener gets the DH parameters, if any, from the received offer rather than from
        /// its own configuration.
        /// </summary>
        protected virtual async Task<RawKeyMaterial> HandleDiffiehellmannListenerAsync(ICommunicationContext Context)
        {
            var keyEx = new DhExchangeListener(Context, Exchange, new CryptoRandom().GetBytes(GetDhSaltSize()), Exchange.GetBytes(), Cipher.GetBytes(), ArrayFactory);
            await keyEx.ReceiveOfferAsync().ConfigureAwait(false);
            // Received parameters that equal this side's configured ones skip validation; any
            // others must pass ValidateParameters(true), or the exchange ends with a
            // ProtocolException. When no parameters arrive, neither branch runs.
            if (keyEx.DidReceiveParameters && !keyEx.Parameters.Equals(Parameters as IDiffieHellmannParameters))
            {
                if (Logger.IsInformationLoggingEnabled)
                {
                    Logger.Log(this, LogLevel.Information, "Checking the other side's parameters.", nameof(HandleDiffiehellmannListenerAsync));
                }
                if (!keyEx.Parameters.ValidateParameters(true))
                {
                    throw new ProtocolException("The DH parameters provided by the other side did not match the requirements.");
                }
            }
            else if (keyEx.DidReceiveParameters && Logger.IsInformationLoggingEnabled)
            {
                Logger.Log(this, LogLevel.Information, "The parameters of the other side were the same as this side's, checking of the parameters was skipped.", nameof(HandleDiffiehellmannListenerAsync));
            }
            // Sending the response is what yields the raw key material on this side.
            return await keyEx.SendResponseAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Derives a key of the length the cipher needs from the raw material, adding the
        /// PBKDF2-derived password when the material asks for one. It then builds the cipher pair
        /// and a new context that uses it.
        /// </summary>
        protected virtual async Task<IKeyExchangeResult> HandleKeyGenerationAsync(ICommunicationContext Context, RawKeyMaterial Material, bool IsInitiator, HashFlag Hash)
        {
            byte[] Key;
            if (Material.HasUserPasswordInput)
            {
                if (Logger.IsInformationLoggingEnabled)
                {
                    Logger.Log(this, LogLevel.Information, "Acquiring password from user.", nameof(HandleKeyGenerationAsync));
                }
                var deriver = new KeyDeriver(Hash);
                int Keysize = CipherFactory.GetKeyLength(Cipher);
                byte[] Password = await ProcessPassword(Material.PasswordSalt).ConfigureAwait(false);
                Key = deriver.CreateKey(Keysize, Material.KeyMaterial, Material.Salt, Material.AppInfo, Password);
            }
            else
            {
                Key = new KeyDeriver(Hash).CreateKey(CipherFactory.GetKeyLength(Cipher), Material.KeyMaterial, Material.Salt, Material.AppInfo);
            }

            if (Logger.IsInformationLoggingEnabled)
            {
                Logger.Log(this, LogLevel.Information, $"Creating key exchange result for cipher {Cipher.Name}.", nameof(HandleKeyGenerationAsync));
            }

            var cipher = CipherFactory.CreateCipher(this.Cipher, Key, IsInitiator, Settings);
            // The cipher's MacSize is passed to the structure factory, and an encrypting cipher
            // selects the encrypted default structure.
            var Structure = cipher.IsEncrypted ? new DefaultValueFactory().CreateDefaultEncryptedStructure(cipher.MacSize) : new DefaultValueFactory().CreateDefaultStructure(cipher.MacSize);
            var processor = CommunicationProcessor<IRawPacket>.RecreateProcessorWithCiphers(Context.Processor, new Serialiser(Settings), new DeSerialiser(Context.OtherSequence, Structure, ArrayFactory, Settings), cipher.OutgoingCipher, cipher.IncomingCipher);
            // The same structure serves both the outgoing and the incoming direction.
            var newContext = new CommunicationContext(Context, processor, Structure, Structure);

            // The cipher's clearables are handed to the caller inside the result rather than
            // cleared here.
            return new KeyExchangeResult(newContext, cipher.Clearables);
        }

        /// <summary>
        /// Stretches the user's password with PBKDF2 over the salt received in the exchange; the
        /// raw password array is destroyed after derivation, and only the derived bytes are
        /// returned. Exchanges that need no password throw instead.
        /// </summary>
        protected virtual async Task<byte[]> ProcessPassword(byte[] Salt)
        {
            if (Exchange.IsPasswordNeeded)
            {
                var Password = await PasswordProvider.GetPasswordAsync(Settings.Token).ConfigureAwait(false);
                // This Rfc2898DeriveBytes constructor uses its default HMAC-SHA1; the round count
                // and output length come from Constants.
                using (var Rfc = new Rfc2898DeriveBytes(Password, Salt, Constants.Pbkdf2RoundsForKeyExchange))
                {
                    var Derived = Rfc.GetBytes(Constants.Pbkdf2PasswordLengthForKeyExchange);
                    ArrayUtilities.Destroy(Password);
                    return Derived;
                }
            }
            else
            {
                throw new NotSupportedException("The provided exchange type is not supported");
            }
        }

        /// <summary>
        /// Salt length in bytes passed to CryptoRandom.GetBytes: 256 for password-supplemented
        /// exchanges and 128 otherwise.
        /// </summary>
        protected virtual int GetDhSaltSize()
        {
            return Exchange.IsPasswordNeeded ? 256 : 128;
        }

        /// <summary>
        /// Returns 512 for DhE512 and 4096 for every other flag, including the EC flags and None.
        /// </summary>
        protected virtual int GetDhStrength()
        {
            return Exchange == KeyExchangeFlag.DhE512 ? 512 : 4096;
        }
    }
}

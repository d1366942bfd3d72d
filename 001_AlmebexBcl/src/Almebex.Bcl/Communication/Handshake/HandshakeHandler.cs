/*
 * Negotiates a protocol version and certificate pair with the other side, then exchanges and
 * checks certificates and returns a context whose processor signs and verifies later packets. The
 * public entry points build an unauthenticated pipeline over an ICommunicator and pass it to
 * HandleHandshakeAsync with an initiator flag. That method runs a two-round offer and response
 * through a Handshaker and keeps the bytes each side produced. HandleExchangeAsync then swaps
 * certificates through a CertificateExchanger and checks validity, signature and trust. Finally it
 * rebuilds the processor with stream authenticators seeded by GenerateStreamIv, raising events as
 * it selects, receives and waits.
 */
using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Security.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Almebex.Bcl.Protocol.FeatureFlags;
using Almebex.Bcl.Dataflow.Pipeline;
using Almebex.Bcl.Protocol.Packets;
using Almebex.Bcl.Utility.Arrays;
using Almebex.Bcl.Utility;
using Almebex.Bcl.Dataflow.Pipeline.Receive;
using Almebex.Bcl.Dataflow.Pipeline.Send;
using Almebex.Bcl.Dataflow;
using Almebex.Bcl.Protocol.Packets.Structure;
using Almebex.Bcl.Security.Certificate;
using Almebex.Bcl.Security.Authentication;
using Almebex.Bcl.Logging;
using Almebex.Bcl.Protocol;

namespace Almebex.Bcl.Communication.Handshake
{
    public class HandshakeHandler
    {
        /// <summary>
        /// A new list is built on each access, so callers cannot change it; only Version5 is
        /// listed, and the constructor rejects any version outside it.
        /// </summary>
        public static List<ProtocolVersionFlag> SupportedProtocolVersions => new List<ProtocolVersionFlag>()
        {
            ProtocolVersionFlag.Version5
        };

        #region Fields
        /// <summary>
        /// Besides being offered by the initiator, this order is the listener's preference, because
        /// it takes the first of these versions that the peer offered.
        /// </summary>
        protected IEnumerable<ProtocolVersionFlag> ProtocolVersions { get; }
        protected ICertificateTruster CertificateTruster { get; }
        protected ICertificateProvider CertificateProvider { get; }
        protected ICertificateFactory CertificateFactory { get; }
        /// <summary>
        /// Each pair must be supported by CertificateFactory, which the constructor checks.
        /// </summary>
        protected IEnumerable<(CertificateFlag, AsymmetricAuthenticationFlag)> AcceptedCertificateTypes { get; }
        protected IArrayFactory ArrayFactory { get; }

        /// <summary>
        /// Raised in HandleExchangeAsync with this side's negotiated certificate, before any
        /// certificate exchange packet is sent or received.
        /// </summary>
        public event EventHandler<ICertificate> OnCertificateSelected;
        /// <summary>
        /// Raised after the peer's certificate has parsed, passed Verify and had its signature
        /// checked, but before CertificateTruster is asked.
        /// </summary>
        public event EventHandler<ICertificate> OnCertificateReceived;
        /// <summary>
        /// Raised just before this side sends its certificate exchange; the initiator sends first,
        /// the listener only after it has trusted the peer.
        /// </summary>
        public event EventHandler OnWaitingForOtherSide;
        #endregion

        /// <summary>
        /// Offers every version in SupportedProtocolVersions.
        /// </summary>
        public HandshakeHandler(ICertificateProvider CertificateProvider, ICertificateTruster CertificateTruster, ICertificateFactory CertificateFactory,
            IEnumerable<(CertificateFlag, AsymmetricAuthenticationFlag)> AcceptedCertificateTypes, IArrayFactory ArrayFactory)
            : this(SupportedProtocolVersions, CertificateProvider, CertificateTruster, CertificateFactory, AcceptedCertificateTypes, ArrayFactory)
        {
        }

        public HandshakeHandler(IEnumerable<ProtocolVersionFlag> ProtocolVersions, ICertificateProvider CertificateProvider,
            ICertificateTruster CertificateTruster, ICertificateFactory CertificateFactory, IEnumerable<(CertificateFlag, AsymmetricAuthenticationFlag)> AcceptedCertificateTypes, IArrayFactory ArrayFactory)
        {
            // A null version list throws ArgumentNullException, an empty one throws
            // ArgumentException, and so does any version missing from SupportedProtocolVersions.
            this.ProtocolVersions = ProtocolVersions ?? throw new ArgumentNullException(nameof(ProtocolVersions));
            if (!ProtocolVersions.Any()) throw new ArgumentException("There must be at least one protocol version.", nameof(ProtocolVersions));
            if (!ProtocolVersions.All(x => SupportedProtocolVersions.Contains(x)))
                throw new ArgumentException("An unsupported protocol version was selected.", nameof(ProtocolVersions));
            this.CertificateProvider = CertificateProvider ?? throw new ArgumentNullException(nameof(CertificateProvider));
            this.CertificateTruster = CertificateTruster ?? throw new ArgumentNullException(nameof(CertificateTruster));
            this.CertificateFactory = CertificateFactory ?? throw new ArgumentNullException(nameof(CertificateFactory));
            this.AcceptedCertificateTypes = AcceptedCertificateTypes ?? throw new ArgumentNullException(nameof(AcceptedCertificateTypes));
            this.ArrayFactory = ArrayFactory ?? throw new ArgumentNullException(nameof(ArrayFactory));
            // Runs after the null checks so the factory is set; an empty accepted list passes
            // because All is true on an empty sequence.
            if (!AcceptedCertificateTypes.All(x => CertificateFactory.IsSupported(x.Item1, x.Item2)))
                throw new ArgumentException("An accepted combination was not supported by the factory.");
        }

        /// <summary>
        /// Builds the handshake pipeline and starts as initiator; SendTimeout is set on the
        /// communicator here, while the receive and ending timeouts only travel inside the context.
        /// </summary>
        public virtual Task<ICertificateExchangeResult> InitiateHandshakeAsync(ICommunicator Communicator, PipelineSettings Settings, CancellationToken Token, int SendTimeout, int ReceiveTimeout, int EndingTimeout)
        {
            if (Communicator == null) throw new ArgumentNullException(nameof(Communicator));
            if (Settings == null) throw new ArgumentNullException(nameof(Settings));
            Communicator.SendTimeout = SendTimeout;
            var receiver = new NetworkReceiver(Communicator, Settings, ArrayFactory);
            var sender = new NetworkSender(Communicator, Settings);
            // Outgoing and incoming packets are numbered by separate providers; the DeSerialiser
            // reads with OtherSequence, and both providers go into the context so the later
            // Sequencer and DeSerialiser continue from them.
            var OwnSequence = new SequenceProvider();
            var OtherSequence = new SequenceProvider();
            // One structure serves both directions during the handshake; after the exchange it is
            // replaced by structures sized for each side's signature.
            var structure = new DefaultValueFactory().CreateDefaultCertificateExchangeStructure();
            var context = new CommunicationContext(new CommunicationProcessor<IRawPacket>(sender, receiver, new Serialiser(Settings), new DeSerialiser(OtherSequence, structure, ArrayFactory, Settings)),
                Communicator, structure, structure, OwnSequence, OtherSequence, SendTimeout, ReceiveTimeout, EndingTimeout, Token);
            return InitiateHandshakeAsync(context, Settings);
        }

        public Task<ICertificateExchangeResult> InitiateHandshakeAsync(ICommunicationContext Context, PipelineSettings Settings)
        {
            return HandleHandshakeAsync(Context, Settings, true);
        }

        /// <summary>
        /// Same pipeline as InitiateHandshakeAsync, but this side waits for the peer's offer.
        /// </summary>
        public virtual Task<ICertificateExchangeResult> ListenForHandshakeAsync(ICommunicator Communicator, PipelineSettings Settings, CancellationToken Token, int SendTimeout, int ReceiveTimeout, int EndingTimeout)
        {
            if (Communicator == null) throw new ArgumentNullException(nameof(Communicator));
            if (Settings == null) throw new ArgumentNullException(nameof(Settings));
            Communicator.SendTimeout = SendTimeout;
            var receiver = new NetworkReceiver(Communicator, Settings, ArrayFactory);
            var sender = new NetworkSender(Communicator, Settings);
            var OwnSequence = new SequenceProvider();
            var OtherSequence = new SequenceProvider();
            var structure = new DefaultValueFactory().CreateDefaultCertificateExchangeStructure();
            var context = new CommunicationContext(new CommunicationProcessor<IRawPacket>(sender, receiver, new Serialiser(Settings), new DeSerialiser(OtherSequence, structure, ArrayFactory, Settings)),
                Communicator, structure, structure, OwnSequence, OtherSequence, SendTimeout, ReceiveTimeout, EndingTimeout, Token);
            return ListenForHandshakeAsync(context, Settings);
        }

        public Task<ICertificateExchangeResult> ListenForHandshakeAsync(ICommunicationContext Context, PipelineSettings Settings)
        {
            return HandleHandshakeAsync(Context, Settings, false);
        }

        protected virtual async Task<ICertificateExchangeResult> HandleHandshakeAsync(ICommunicationContext Context, PipelineSettings Settings, bool IsInitiator)
        {
            if (Context == null) throw new ArgumentNullException(nameof(Context));
            if (Settings == null) throw new ArgumentNullException(nameof(Settings));
            // The Handshaker is capped at Constants.MaximalAllowedPacketCountDuringHandshake
            // packets.
            var handshaker = new Handshaker(Context, ArrayFactory, Constants.MaximalAllowedPacketCountDuringHandshake);
            // supported is what this side can parse for the peer's certificate; offered is what it
            // holds for its own certificate.
            var supported = CertificateFactory.GetAllSupported();
            var offered = CertificateProvider.GetCertificates();
            if (Logger.IsInformationLoggingEnabled)
            {
                Logger.Log(this, LogLevel.Information, "Starting handshake, supported versions of this side: ");
                foreach (var x in ProtocolVersions)
                {
                    Logger.Log(this, LogLevel.Information, "    " + x.Name);
                }
                Logger.Log(this, LogLevel.Information, "Supported certificates of this side: ");
                foreach (var (CertificateType, Algorithm) in supported)
                {
                    Logger.Log(this, LogLevel.Information, "    " + CertificateType.Name + "/" + Algorithm.Name);
                }
            }
            // Initiator order: send versions and own certificates, receive the listener's choice,
            // then receive the listener's certificate offer and answer it.
            if (IsInitiator)
            {
                var ownHandshakeOfferData = await handshaker.SendHandshakeOfferAsync(ProtocolVersions.Select(x => x.GetBytes()),
                    offered.Select(x => (x.CertificateType.GetBytes(), x.CertificateAlgorithm.GetBytes()))).ConfigureAwait(false);

                var (ChoosenProtocolVersion, ChoosenCertificate, ChoosenAlgorithm, HandshakeData) = await handshaker.ReceiveHandshakeResponseAsync().ConfigureAwait(false);
                // Single throws InvalidOperationException if the peer answered with a version this
                // side never offered.
                var choosenVersion = ProtocolVersions.Single(x => x.GetBytes().SequenceEqual(ChoosenProtocolVersion));
                // Single also throws when no offered certificate matches the peer's choice, or
                // when two offered certificates share a type and algorithm.
                var ownCertificate = offered.Single(x => x.CertificateType.GetBytes().SequenceEqual(ChoosenCertificate)
                    && x.CertificateAlgorithm.GetBytes().SequenceEqual(ChoosenAlgorithm));

                var secondaryHandshakeOffer = await handshaker.ReceiveSecondaryHandshakeOfferAsync().ConfigureAwait(false);
                // The peer's secondary offer must contain at least one type and algorithm pair
                // that this side's factory supports; otherwise a refusal is sent before throwing.
                if (!supported.Any(x => secondaryHandshakeOffer.Item1.Any(y => x.Item1.GetBytes().SequenceEqual(y.Item1) && x.Item2.GetBytes().SequenceEqual(y.Item2))))
                {
                    Logger.Log(this, LogLevel.Error, "The certificate choosen by the other side was not supported.");
                    await handshaker.SendSecondaryHandshakeRefusalAsync().ConfigureAwait(false);
                    throw new HandshakeRefusedException("The certificate choosen by the other side was not supported.");
                }
                // Picks the first pair in GetAllSupported order that appears anywhere in the
                // peer's offer, so this side's order decides, not the peer's.
                var (Certificate, Algorithm) = supported.First(x => secondaryHandshakeOffer.Item1.Any(y => x.Item1.GetBytes().SequenceEqual(y.Item1) && x.Item2.GetBytes().SequenceEqual(y.Item2)));
                var ownHandshakeChoiceData = await handshaker.SendSecondaryHandshakeResponseAsync(Certificate.GetBytes(),
                    Algorithm.GetBytes()).ConfigureAwait(false);
                // Own bytes are this side's offer then its secondary response; other bytes are the
                // listener's response then its secondary offer, the same order in which the
                // listener builds its own and other bytes, so each side's signature can be checked
                // against the other's data.
                return await HandleExchangeAsync(Context, Settings, choosenVersion, Certificate, Algorithm, ownCertificate, IsInitiator, ArrayUtilities.Concatenate(ownHandshakeOfferData, ownHandshakeChoiceData),
                    ArrayUtilities.Concatenate(HandshakeData, secondaryHandshakeOffer.Item2)).ConfigureAwait(false);
            }
            else
            {
                var handshakeOffer = await handshaker.ReceiveHandshakeOfferAsync().ConfigureAwait(false);
                // FirstOrDefault yields null when no version of this side appears in the offer,
                // which the next check turns into a refusal.
                var choosenVersion = ProtocolVersions.FirstOrDefault(x => handshakeOffer.Item1.Any(y => x.GetBytes().SequenceEqual(y)));
                // The handshake is refused if there is no common version or no offered certificate
                // pair that this side can parse.
                if (choosenVersion == null || !supported.Any(x => handshakeOffer.Item2.Any(y => x.Item1.GetBytes().SequenceEqual(y.Item1) && x.Item2.GetBytes().SequenceEqual(y.Item2))))
                {
                    if (choosenVersion == null)
                        Logger.Log(this, LogLevel.Error, "Only unsupported protocol versions were received, handshake was refused.");
                    else
                        Logger.Log(this, LogLevel.Error, "Only unsupported certificate type were received, handshake was refused.");
                    await handshaker.SendHandshakeRefusalAsync().ConfigureAwait(false);
                    throw new HandshakeRefusedException("The versions or certificates offered by the other side were not supported.");
                }
                // As for the initiator, this side's supported order picks the peer's certificate.
                var (Certificate, Algorithm) = supported.First(x => handshakeOffer.Item2.Any(y => x.Item1.GetBytes().SequenceEqual(y.Item1) && x.Item2.GetBytes().SequenceEqual(y.Item2)));
                var HandshakeData = await handshaker.SendHandshakeResponseAsync(choosenVersion.GetBytes(), Certificate.GetBytes(), Algorithm.GetBytes()).ConfigureAwait(false);
                var ownHandshakeOfferData = await handshaker.SendSecondaryHandshakeOfferAsync(offered.Select(x => (x.CertificateType.GetBytes(), x.CertificateAlgorithm.GetBytes()))).ConfigureAwait(false);
                // The initiator's choice of this side's certificate must match exactly one offered
                // certificate, or Single throws.
                var (ChoosenCertificate, ChoosenAlgorithm, ownHandshakeChoiceData) = await handshaker.ReceiveSecondaryHandshakeResponseAsync().ConfigureAwait(false);
                var ownCertificate = offered.Single(x => x.CertificateType.GetBytes().SequenceEqual(ChoosenCertificate)
                    && x.CertificateAlgorithm.GetBytes().SequenceEqual(ChoosenAlgorithm));
                // Own bytes are this side's response then its secondary offer; other bytes are the
                // initiator's offer then its secondary choice.
                return await HandleExchangeAsync(Context, Settings, choosenVersion, Certificate, Algorithm, ownCertificate, IsInitiator, ArrayUtilities.Concatenate(HandshakeData, ownHandshakeOfferData),
                    ArrayUtilities.Concatenate(handshakeOffer.Item3, ownHandshakeChoiceData)).ConfigureAwait(false);
            }
        }

        protected virtual async Task<ICertificateExchangeResult> HandleExchangeAsync(ICommunicationContext Context, PipelineSettings Settings, ProtocolVersionFlag ChoosenVersion, CertificateFlag ChoosenCertificate, AsymmetricAuthenticationFlag ChoosenAlgorithm, ICertificate OwnCertificate, bool IsInitiator, byte[] OwnHandshakeData, byte[] OtherHandshakeData)
        {
            if (Logger.IsInformationLoggingEnabled)
            {
                Logger.Log(this, LogLevel.Information, "After the handshake, the protocol version is: " + ChoosenVersion.Name + ".");
                Logger.Log(this, LogLevel.Information, "This side's certificate is: " + OwnCertificate.CertificateType.Name + " - " + OwnCertificate.CertificateAlgorithm.Name + ".");
                Logger.Log(this, LogLevel.Information, "The other side's certificate is : " + ChoosenCertificate.Name + " - " + ChoosenAlgorithm.Name + ".");
            }
            OnCertificateSelected?.Invoke(this, OwnCertificate);
            // The negotiated version is checked again against the static list; any other version
            // throws NotSupportedException.
            if (SupportedProtocolVersions.Contains(ChoosenVersion))
            {
                // Each exchanger is seeded with fresh random bytes of
                // Constants.DefaultRandomStrength length from CryptoRandom.
                var exchanger = new CertificateExchanger(Context, ArrayFactory, new CryptoRandom().GetBytes(Constants.DefaultRandomStrength), Constants.MaximalAllowedPacketCountDuringHandshake);
                var InitiatorIv = default(byte[]);
                var ListenerIv = default(byte[]);
                var OtherCertBytes = default(byte[]);
                var Signature = default(byte[]);
                var ExchangeData = default(byte[]);
                var SignatureBlock = default(byte[]);
                var ownExchangeData = default(byte[]);
                var signer = default(IMessageSigner);
                // The initiator sends its certificate exchange first, before it has seen the
                // listener's certificate.
                if (IsInitiator)
                {
                    var ownCertWithSign = default(ICertificate);
                    try
                    {
                        // The signing-capable certificate is held only long enough to create the
                        // signer; the finally block clears it even when CreateSigner throws, and
                        // the signer lives on in the stream authenticator.
                        ownCertWithSign = CertificateProvider.GetSpecificWithSigning(OwnCertificate);
                        signer = ownCertWithSign.CreateSigner();
                    }
                    finally
                    {
                        ownCertWithSign?.Clear();
                    }
                    OnWaitingForOtherSide?.Invoke(this, EventArgs.Empty);
                    ownExchangeData = await exchanger.SendCertificateExchangeAsync(OwnCertificate.ExportBytes(), OwnHandshakeData, signer).ConfigureAwait(false);
                }
                (InitiatorIv, ListenerIv, OtherCertBytes, Signature, ExchangeData, SignatureBlock) = await exchanger.ReceiveCertificateExchangeAsync(IsInitiator).ConfigureAwait(false);
                var otherCertificate = CertificateFactory.Parse(OtherCertBytes);
                // Checks run in this order: certificate validity, signature over the handshake,
                // then trust; each failure logs and throws its own exception type.
                if (!otherCertificate.Verify())
                {
                    Logger.Log(this, LogLevel.Error, "The certificate of the other side was invalid.");
                    throw new InvalidCertificateException(otherCertificate, "The certificate of the other side was invalid.");
                }
                var verifier = otherCertificate.CreateVerifier();
                // The signature must cover OtherHandshakeData followed by SignatureBlock, so any
                // change to the handshake bytes this side received makes it fail.
                if (!VerifyMessages(verifier, OtherHandshakeData, SignatureBlock, Signature))
                {
                    Logger.Log(this, LogLevel.Error, "The handshake and certificate exchange failed to authenticate.");
                    throw new MessageAuthenticationFailedException("The handshake and certificate exchange failed to authenticate.");
                }
                OnCertificateReceived?.Invoke(this, otherCertificate);
                // Any result other than Trusted aborts the exchange.
                if (await CertificateTruster.IsTrustedAsync(otherCertificate).ConfigureAwait(false) != CertificateTrustResult.Trusted)
                {
                    Logger.Log(this, LogLevel.Information, "Certificate was not trusted by the user.");
                    throw new UntrustedCertificateException("Certificate was not trusted by the user.");
                }
                // The listener sends its certificate exchange only after it has trusted the
                // initiator, so a rejected initiator never receives it.
                if (!IsInitiator)
                {
                    var ownCertWithSign = default(ICertificate);
                    try
                    {
                        ownCertWithSign = CertificateProvider.GetSpecificWithSigning(OwnCertificate);
                        signer = ownCertWithSign.CreateSigner();
                    }
                    finally
                    {
                        ownCertWithSign?.Clear();
                    }
                    OnWaitingForOtherSide?.Invoke(this, EventArgs.Empty);
                    ownExchangeData = await exchanger.SendCertificateExchangeAsync(OwnCertificate.ExportBytes(), OwnHandshakeData, signer).ConfigureAwait(false);
                }
                // This side's authenticator signs with its own signer and is seeded from its own
                // handshake and exchange bytes; the peer's authenticator verifies with the peer's
                // key and uses the peer's bytes.
                var ownStreamAuthenticator = new AsymmetricStreamAuthenticator(signer, ArrayFactory, GenerateStreamIv(OwnCertificate, otherCertificate, InitiatorIv,
                    ListenerIv, OwnHandshakeData, ownExchangeData, IsInitiator));
                var otherStreamAuthenticator = new AsymmetricStreamAuthenticator(verifier, ArrayFactory, GenerateStreamIv(OwnCertificate, otherCertificate, InitiatorIv,
                    ListenerIv, OtherHandshakeData, ExchangeData, IsInitiator));
                var factory = new DefaultValueFactory();
                // Each structure is sized for the signature length of its own direction, as the
                // two sides may use different algorithms.
                var ownStructure = factory.CreateDefaultStructure(ownStreamAuthenticator.SignatureSize);
                var otherStructure = factory.CreateDefaultStructure(otherStreamAuthenticator.SignatureSize);
                // The authenticators go back to the caller in the result so they can be cleared
                // when the connection ends.
                var clear = new List<IClearable> { ownStreamAuthenticator, otherStreamAuthenticator };
                // The new processor keeps the old one's transport and adds signing of outgoing
                // packets, verification of incoming ones and a Sequencer over OwnSequence.
                var newProcessor = CommunicationProcessor<IRawPacket>.RecreateProcessorWithCiphers(Context.Processor, new Serialiser(Settings), new DeSerialiser(Context.OtherSequence,
                    otherStructure, ArrayFactory, Settings), new Signer(Settings, ownStreamAuthenticator), new Verifier(Settings, otherStreamAuthenticator),
                    new Sequencer(Context.OwnSequence, Settings));
                if (Logger.IsInformationLoggingEnabled)
                {
                    Logger.Log(this, LogLevel.Information, "Certificate exchange finished.");
                }
                return new CertificateExchangeResult(new CommunicationContext(Context, newProcessor, ownStructure, otherStructure), clear, ChoosenVersion, otherCertificate);
            }
            else throw new NotSupportedException("A supposedly supported protocol version turned out to be not supported :(.");
        }

        /// <summary>
        /// Checks Mac over HandshakeData followed by ExchangeData; both temporary arrays are
        /// disposed once the check returns.
        /// </summary>
        protected bool VerifyMessages(IMessageVerifier Verifier, byte[] HandshakeData, byte[] ExchangeData, byte[] Mac)
        {
            using (var macArr = ArrayUtilities.AsIArray(Mac))
            using (var Array = ArrayUtilities.Concatenate(ArrayFactory, HandshakeData, ExchangeData))
                return Verifier.VerifySignature(macArr, Array);
        }

        /// <summary>
        /// Orders fields by role, not by side, so the initiator's data for a direction matches the
        /// listener's data for that direction when the bytes arrive unchanged.
        /// </summary>
        protected byte[] GenerateStreamIv(ICertificate OwnCertificate, ICertificate OtherCertificate, byte[] InitiatorIv, byte[] ListenerIv, byte[] HandshakeData, byte[] ExchangeData, bool IsInitiator)
        {
            // For example, initiator A and listener B both build InitiatorIv, ListenerIv, A's
            // name, B's name, then the sender's handshake and exchange bytes; A builds it for its
            // own stream and B for the stream it receives from A.
            if (IsInitiator)
            {
                return ArrayUtilities.Concatenate(InitiatorIv, ListenerIv, EndianSafeBitConverter.GetBytes(OwnCertificate.ClientName), EndianSafeBitConverter.GetBytes(OtherCertificate.ClientName), HandshakeData, ExchangeData);
            }
            else
            {
                return ArrayUtilities.Concatenate(InitiatorIv, ListenerIv, EndianSafeBitConverter.GetBytes(OtherCertificate.ClientName), EndianSafeBitConverter.GetBytes(OwnCertificate.ClientName), HandshakeData, ExchangeData);
            }
        }
    }
}

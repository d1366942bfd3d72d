using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Almebex.Bcl.Communication.FeatureNegotiation;
using Almebex.Bcl.Communication.Handshake;
using Almebex.Bcl.Communication.Initiation;
using Almebex.Bcl.Communication.KeyExchange;
using Almebex.Bcl.Communication.KeyNegotiation;
using Almebex.Bcl.Communication.Transfer;
using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Dataflow.Pipeline;
using Almebex.Bcl.HighLevel.Utility;
using Almebex.Bcl.Protocol;
using Almebex.Bcl.Protocol.FeatureFlags;
using Almebex.Bcl.Protocol.Transfer;
using Almebex.Bcl.Security.Certificate;
using Almebex.Bcl.Security.KeyDerivation;
using Almebex.Bcl.Security.Utility;
using Almebex.Bcl.Utility;

namespace Almebex.Bcl.HighLevel.Transfer
{
    /// <summary>
    ///     A transfer context for file transfers, representing the initiating side.
    /// </summary>
    public class InitiatorTransferContext
        : TransferContext
    {
        /// <summary>
        ///     Gets the communicator factory, which in turn can be used to create a communicator used for the actual transfer.
        /// </summary>
        protected Func<Task<ICommunicator>> CommunicatorFactory { get; }

        /// <summary>
        ///     Constructs a new <see cref="InitiatorTransferContext" />
        /// </summary>
        /// <param name="CommunicatorFactory">The communicator factory which should be used to create the communicator.</param>
        /// <param name="Description">The transfer description used for the transfer.</param>
        /// <param name="Settings">The technical setting catalog, used for technical details of the transfer execution.</param>
        /// <param name="UtilityContext">The utility context, containing factories for several generic utility logic.</param>
        /// <param name="Streams">
        ///     The streams used for the files to be transfered, should match the descriptions file ids with
        ///     the streams.
        /// </param>
        /// <param name="Cancel">A cancellation token, used to abort the whole transfer if it is flagged to cancel.</param>
        /// <param name="KeyExchangePasswordProvider">
        ///     The password provider which is used for some key exchange algorithms, may be null if
        ///     an algorithm using passwords isn't used.
        /// </param>
        public InitiatorTransferContext(Func<Task<ICommunicator>> CommunicatorFactory,
                                        ITransferDescription Description,
                                        TechnicalSettingCatalog Settings,
                                        FactoryCatalog UtilityContext,
                                        IReadOnlyDictionary<ulong, Stream> Streams,
                                        CancellationToken Cancel,
                                        IPasswordProvider KeyExchangePasswordProvider = null)
            : base(Settings, UtilityContext, Cancel, KeyExchangePasswordProvider)
        {
            // Only the map itself is checked for null. The entries are checked against the
            // description further down.
            if (CommunicatorFactory == null) { throw new ArgumentNullException(nameof(CommunicatorFactory)); }
            if (Streams == null) { throw new ArgumentNullException(nameof(Streams)); }

            this.Description = Description ?? throw new ArgumentNullException(nameof(Description));
            this.CommunicatorFactory = CommunicatorFactory ?? throw new ArgumentNullException(nameof(CommunicatorFactory));

            // The entries are copied into the base dictionary, so later changes to the caller's
            // map do not affect this transfer. The Stream objects themselves are shared, and the
            // base class closes and disposes them.
            foreach (var stream in Streams)
            {
                this.Streams.Add(stream.Key, stream.Value);
            }

            //verify that there is a stream for every element in the description
            if (!Description.Elements.All(x => x.Value.Type == ElementType.Folder || this.Streams.ContainsKey(x.Key)))
            {
                // Folders need no stream. Every other element, keyed by its id, must have one. An
                // empty description passes, because All is true on an empty sequence.
                throw new ArgumentException("The provided streams don't have a stream for a file/stream in the description.");
            }
        }

        /// <summary>
        /// Connects to the given address and port. Wrap it as () =&gt;
        /// CreateCommunicatorFromIpAsync(ip, port) to use it as the factory, so connecting waits
        /// until the transfer runs. The port range is not checked here.
        /// </summary>
        public static Task<ICommunicator> CreateCommunicatorFromIpAsync(IPAddress Ip, int Port)
        {
            if (Ip == null) { throw new ArgumentNullException(nameof(Ip)); }

            var initiator = new Initiator(Ip, Port);

            return initiator.InitiateCommunicationAsync();
        }

        /// <summary>
        ///     The agnostic part of the transfer - assumes that all utility context elements are correctly set up,
        ///     and performs all the steps necessary to initiate the transfer.
        /// </summary>
        /// <returns>A task which represents the transfer.</returns>
        protected override async Task RunTransferAsync()
        {
            // Key material is split into two managers. The handshake material can then be released
            // as soon as key exchange is done, while the symmetric material lives until the
            // transfer ends. The finally block covers every exit, including the early return for
            // untrusted certificates.
            var asymmetricManager = new DisposableManager();
            var symmetricManager = new DisposableManager();
            try
            {
                CurrentStage = TransferStage.Initiated;
                // The communicator is only created once the run starts. SetUpCommunicator allows a
                // single communicator per context.
                var communicator = await CommunicatorFactory().ConfigureAwait(false);

                SetUpCommunicator(communicator);

                //Handshake
                CurrentStage = TransferStage.Handshake;
                var hsHandler = new HandshakeHandler(Factories.CertificateProvider,
                                                     Factories.CertificateTruster,
                                                     Factories.CertificateFactory,
                                                     Factories.AcceptedCertificateTypes,
                                                     Factories.ArrayFactory);
                // These handlers update the change-notifying properties during the handshake, so
                // observers see progress before InitiateHandshakeAsync returns.
                hsHandler.OnWaitingForOtherSide += (_, __) => { CurrentStage = TransferStage.HandshakeWaitingForOtherSide; };

                hsHandler.OnCertificateSelected += (_, certificate) => { OwnCertificate = certificate; };
                hsHandler.OnCertificateReceived += (_, certificate) =>
                                                   {
                                                       OtherCertificate = certificate;
                                                       CurrentStage = TransferStage.HandshakeWaitingForThisSide;
                                                   };

                ICertificateExchangeResult hsResult;
                try
                {
                    hsResult = await hsHandler.InitiateHandshakeAsync(Communicator,
                                                                      new PipelineSettings(Cancel,
                                                                                           Settings.BufferSize,
                                                                                           Settings.MaxMessagesPerTask,
                                                                                           Settings.Parallelism),
                                                                      Cancel,
                                                                      Settings.SendTimeout,
                                                                      Settings.ReceiveTimeout,
                                                                      Settings.EndingTimeout)
                                              .ConfigureAwait(false);
                }
                catch (UntrustedCertificateException exception)
                {
                    // An untrusted certificate ends the run without a fault. The stage records
                    // which side rejected it. Because this is an end stage, neither cancellation
                    // nor the continuation in RunAsync overwrites it.
                    CurrentStage = exception.IsLocallyUntrusted
                                       ? TransferStage.CertificateNotTrusted
                                       : TransferStage.CertificateNotTrustedByOtherSide;

                    return;
                }

                // Nothing is registered on the untrusted path, because this line is only reached
                // after a successful handshake.
                asymmetricManager.Add(hsResult.Clearables);
                UsedVersion = hsResult.ProtocolVersion;

                //Key Negotiation

                CurrentStage = TransferStage.KeyNegotiation;
                var knHandler = new KeyNegotiationHandler(KeyExchangeHandler.RecommendedKeyExchanges,
                                                          Factories.AcceptedCipherTypes,
                                                          Factories.ArrayFactory);

                var knResult = await knHandler.InitiateKeyNegotiationAsync(hsResult.CommunicationContext).ConfigureAwait(false);

                //Key Exchange

                CurrentStage = TransferStage.KeyExchange;
                var keHandler = new KeyExchangeHandler(knResult.KeyExchange,
                                                       knResult.Cipher,
                                                       new PipelineSettings(Cancel,
                                                                            Settings.BufferSize,
                                                                            Settings.MaxMessagesPerTask,
                                                                            Settings.Parallelism),
                                                       Factories.CipherFactory,
                                                       Factories.ArrayFactory);

                if (keHandler.IsPasswordAcquirerNeeded)
                {
                    // Only password-based key exchanges use the provider, which is why the
                    // constructor accepts null for it.
                    keHandler.InitialisePasswordAcquirer(KeyExchangePasswordProvider);
                }

                var keResult = await keHandler.InitiateKeyExchangeAsync(hsResult.CommunicationContext).ConfigureAwait(false);

                //From this point forward only symmetric encryption is used, so asymmetric encryption may be cleared.
                asymmetricManager.DisposeAll();
                // Symmetric clearables must outlive feature negotiation and the whole file
                // transfer. They are only released in finally.
                symmetricManager.Add(keResult.Clearables);

                // This must come after key exchange, which still uses the handshake context. The
                // later steps run on keResult.Context and fnResult.Context.
                hsResult.CommunicationContext.Processor.Disconnect();

                //Feature Negotiation

                CurrentStage = TransferStage.FeatureNegotiation;
                // The empty array offers no optional processing features.
                var fnHandler = new FeatureNegotiationHandler(new OptionalProcessingFlag[0],
                                                              Factories.ArrayFactory);

                var fnResult = await fnHandler.InitiateFeatureNegotiationAsync(keResult.Context).ConfigureAwait(false);

                // Sending the description, resuming partial files and the file transfer itself are
                // shared with the listener's requested-transfer path.
                await HandleInitiatingTransferAsync(fnResult.Context).ConfigureAwait(false);
            }
            finally
            {
                // This runs both managers again, which covers exits before key exchange finished,
                // when asymmetric material is still held.
                asymmetricManager.DisposeAll();
                symmetricManager.DisposeAll();

                asymmetricManager.Dispose();
                symmetricManager.Dispose();
            }
        }
    }
}

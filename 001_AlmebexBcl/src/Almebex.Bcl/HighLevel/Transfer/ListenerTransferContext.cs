/*
 * Runs the listening side of a transfer on a communicator that is already connected. The steps are
 * a certificate handshake, key negotiation, key exchange and feature negotiation, each reached
 * through the context produced by the step before. After that the other side either sends a
 * description, which the approver accepts or refuses, or requests a named transfer. For a named
 * transfer this side gets a description from the description provider and sends the files through
 * the base class's initiating path. Stage, certificate and description changes go through the base
 * properties, which raise PropertyChanged only when a value actually changes.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Almebex.Bcl.Communication.FeatureNegotiation;
using Almebex.Bcl.Communication.Handshake;
using Almebex.Bcl.Communication.KeyExchange;
using Almebex.Bcl.Communication.KeyNegotiation;
using Almebex.Bcl.Communication.Transfer;
using Almebex.Bcl.Communication.TransferDescription;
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
    ///     A transfer context for file transfers, representing the listening side.
    /// </summary>
    public class ListenerTransferContext
        : TransferContext
    {
        /// <summary>
        ///     Gets the transfer approver to be used for this transfer.
        /// </summary>
        protected ITransferApprover Approver { get; }

        /// <summary>
        /// Only used when the other side requests a named transfer; the first constructor leaves it
        /// null, so such a request then ends in an InvalidOperationException.
        /// </summary>
        protected ITransferDescriptionProvider DescriptionProvider { get; }

        /// <summary>
        ///     Constructs a new <see cref="ListenerTransferContext" />
        /// </summary>
        /// <param name="Communicator">The communicator to be used.</param>
        /// <param name="Approver">The transfer approver which is defining if a transfer should be started.</param>
        /// <param name="Settings">The technical setting catalog, used for technical details of the transfer execution.</param>
        /// <param name="UtilityContext">The utility context, containing factories for several generic utility logic.</param>
        /// <param name="Cancel">A cancellation token, used to abort the whole transfer if it is flagged to cancel.</param>
        public ListenerTransferContext(ICommunicator Communicator,
                                       ITransferApprover Approver,
                                       TechnicalSettingCatalog Settings,
                                       FactoryCatalog UtilityContext,
                                       CancellationToken Cancel)
            : base(Settings, UtilityContext, Cancel)
        {
            // The communicator is wired up in the constructor, not in RunTransferAsync. That
            // applies the speed limits, follows later setting changes and registers cancellation;
            // a second SetUpCommunicator call throws.
            SetUpCommunicator(Communicator ?? throw new ArgumentNullException(nameof(Communicator)));
            this.Approver = Approver ?? throw new ArgumentNullException(nameof(Approver));
        }

        /// <summary>
        ///     Constructs a new <see cref="ListenerTransferContext" />
        /// </summary>
        /// <param name="Communicator">The communicator to be used.</param>
        /// <param name="Approver">The transfer approver which is defining if a transfer should be started.</param>
        /// <param name="Settings">The technical setting catalog, used for technical details of the transfer execution.</param>
        /// <param name="UtilityContext">The utility context, containing factories for several generic utility logic.</param>
        /// <param name="Cancel">A cancellation token, used to abort the whole transfer if it is flagged to cancel.</param>
        public ListenerTransferContext(ICommunicator Communicator,
                                       ITransferApprover Approver,
                                       TechnicalSettingCatalog Settings,
                                       FactoryCatalog UtilityContext,
                                       CancellationToken Cancel,
                                       ITransferDescriptionProvider DescriptionProvider,
                                       IPasswordProvider KeyExchangePasswordProvider)
            : base(Settings, UtilityContext, Cancel, KeyExchangePasswordProvider)
        {
            // Same wiring as the shorter constructor. This overload also passes the password
            // provider to the base, and either provider may be null.
            SetUpCommunicator(Communicator ?? throw new ArgumentNullException(nameof(Communicator)));
            this.Approver = Approver ?? throw new ArgumentNullException(nameof(Approver));
            this.DescriptionProvider = DescriptionProvider;
        }

        /// <summary>
        ///     The agnostic part of the transfer - assumes that all utility context elements are correctly set up,
        ///     and performs all the steps necessary to listen for a transfer initiation.
        /// </summary>
        /// <returns></returns>
        protected override async Task RunTransferAsync()
        {
            // Asymmetric clearables come from the handshake and symmetric ones from the key
            // exchange. They are kept apart so the asymmetric ones can be cleared as soon as the
            // session keys exist.
            var asymmetricManager = new DisposableManager();
            var symmetricManager = new DisposableManager();
            try
            {
                //this function only deals with the communication processing, other error handling is other context respons.?ibilities...

                //Handshake

                CurrentStage = TransferStage.Handshake;
                // Uses the same factory catalog entries as the initiating side, so both ends
                // select and trust certificates by the same rules.
                var hsHandler = new HandshakeHandler(Factories.CertificateProvider,
                                                     Factories.CertificateTruster,
                                                     Factories.CertificateFactory,
                                                     Factories.AcceptedCertificateTypes,
                                                     Factories.ArrayFactory);

                // These handlers only mirror handshake progress into CurrentStage and the
                // certificate properties, so observers can follow the handshake while it runs.
                hsHandler.OnWaitingForOtherSide += (_, __) => { CurrentStage = TransferStage.HandshakeWaitingForOtherSide; };
                hsHandler.OnCertificateSelected += (_, certificate) => { OwnCertificate = certificate; };
                // Once the peer's certificate arrives, the handshake waits on this side's trust
                // decision, hence the stage change.
                hsHandler.OnCertificateReceived += (_, certificate) =>
                                                   {
                                                       OtherCertificate = certificate;
                                                       CurrentStage = TransferStage.HandshakeWaitingForThisSide;
                                                   };

                ICertificateExchangeResult hsResult;
                try
                {
                    // The same PipelineSettings shape is built again for the key exchange, so the
                    // buffer, batching and parallelism settings apply to both phases.
                    hsResult = await hsHandler.ListenForHandshakeAsync(Communicator,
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
                    // A trust failure is turned into an end stage rather than an exception.
                    // Whether this side or the peer refused the certificate picks which of the two
                    // stages is set.
                    CurrentStage = exception.IsLocallyUntrusted
                                       ? TransferStage.CertificateNotTrusted
                                       : TransferStage.CertificateNotTrustedByOtherSide;

                    // Returning normally leaves the task unfaulted, so RunAsync's continuation
                    // keeps this end stage instead of setting Faulted. The finally block still
                    // clears the managers.
                    return;
                }

                // Handshake key material is registered here, so every later exit path, including
                // exceptions, clears it in the finally block.
                asymmetricManager.Add(hsResult.Clearables);
                UsedVersion = hsResult.ProtocolVersion;

                //Key Negotiation

                var knHandler = new KeyNegotiationHandler(KeyExchangeHandler.RecommendedKeyExchanges,
                                                          Factories.AcceptedCipherTypes,
                                                          Factories.ArrayFactory);
                // The KeyNegotiation stage is set only once the negotiation reports a connection,
                // unlike the initiator, which sets it before starting.
                knHandler.OnSuccessfullyConnected += (_, __) => { CurrentStage = TransferStage.KeyNegotiation; };

                IKeyNegotiationResult knResult;
                try
                {
                    // The listener also handles a certificate trust failure raised during key
                    // negotiation, ending with the same stages as in the handshake.
                    knResult = await knHandler.ListenForKeyNegotiationAsync(hsResult.CommunicationContext).ConfigureAwait(false);
                }
                catch (UntrustedCertificateException exception)
                {
                    CurrentStage = exception.IsLocallyUntrusted
                                       ? TransferStage.CertificateNotTrusted
                                       : TransferStage.CertificateNotTrustedByOtherSide;

                    return;
                }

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
                    keHandler.InitialisePasswordAcquirer(KeyExchangePasswordProvider);
                }

                // The key exchange runs over the handshake's communication context. Its result
                // carries a new context that all later steps use.
                var keResult = await keHandler.ListenForKeyExchangeAsync(hsResult.CommunicationContext).ConfigureAwait(false);

                //From this point forward only symmetric encryption is used, so asymmetric encryption may be cleared.
                asymmetricManager.DisposeAll();
                symmetricManager.Add(keResult.Clearables);

                // The handshake context's processor is disconnected once keResult.Context exists,
                // so later traffic goes only through the key exchange context.
                hsResult.CommunicationContext.Processor.Disconnect();

                //Feature Negotiation

                CurrentStage = TransferStage.FeatureNegotiation;
                // An empty flag array means this side offers no optional processing features.
                var fnHandler = new FeatureNegotiationHandler(new OptionalProcessingFlag[0],
                                                              Factories.ArrayFactory);

                var fnResult = await fnHandler.ListenForFeatureNegotiationAsync(keResult.Context, false).ConfigureAwait(false);

                // The descriptor object stays in use after receiving, because the refusal or
                // acceptance answer is sent back through it.
                var descriptor = new TransferDescriptionListener(fnResult.Context, Factories.ArrayFactory);
                try
                {
                    // A TransferRequestedException here means the peer asked for a named transfer
                    // instead of sending a description.
                    Description = await descriptor.ReceiveDescriptionAsync().ConfigureAwait(false);
                }
                catch (TransferRequestedException exception)
                {
                    if (DescriptionProvider != null)
                    {
                        // The roles swap here: this side fetches the description for the requested
                        // name and then acts as the sender. HandleInitiatingTransferAsync sends
                        // the description, waits for the answer and streams the files.
                        Description = await DescriptionProvider.GetDescriptionAsync(exception.TransferName, Cancel).ConfigureAwait(false);
                        await HandleInitiatingTransferAsync(fnResult.Context).ConfigureAwait(false);
                        // The return skips the approval and receive path below, which applies only
                        // when the peer sends the files.
                        return;
                    }

                    throw new InvalidOperationException("A transfer was requested, but no description provider was supplied.",
                                                        exception);
                }

                CurrentStage = TransferStage.WaitingForApproval;

                // Enumerable.Sum has no ulong overload, so the sizes are summed as decimal and
                // converted back for the reporter.
                Reporter.SetTotalSize((ulong)Description.Elements.Values.Sum(x => (decimal)x.Size));
                // The approver decides whether to accept and supplies the target streams keyed by
                // element ID.
                var (accepted, streams) = await Approver.TryAcceptTransferAsync(Description, Cancel).ConfigureAwait(false);

                if (!accepted)
                {
                    CurrentStage = TransferStage.Refused;
                    // A refusal ends the run normally with the Refused stage, and nothing is
                    // received.
                    await descriptor.SendRefusalAsync().ConfigureAwait(false);
                }
                else
                {
                    foreach (var item in streams)
                    {
                        // Dictionary.Add throws on an ID that is already present, so the approver
                        // must return each element ID at most once.
                        Streams.Add(item.Key, item.Value);
                    }

                    // A file counts as continued when it is partly done. For example, Size 1000
                    // with CompletedSize 400 is continued, while 0 (not started) or 1000 (already
                    // complete) are not.
                    var continuedElements = Description.Elements.Values.Where(x =>
                                                                         x.Type == ElementType.File
                                                                      && x.CompletedSize != 0
                                                                      && x.CompletedSize != x.Size)
                                         .ToList();

                    if (continuedElements.Count > 0)
                    {
                        // Continued elements are sent with the acceptance; the initiator side then
                        // seeks each stream to its CompletedSize and drops finished files before
                        // sending.
                        await descriptor.SendAcceptanceAsync(continuedElements).ConfigureAwait(false);
                    }
                    else
                    {
                        await descriptor.SendAcceptanceAsync().ConfigureAwait(false);
                    }

                    CurrentStage = TransferStage.Transfer;

                    var receiver = new TransferReceiver(fnResult.Context, Description, Streams, Cancel, Factories.ArrayFactory);

                    // Measurement is started before receiving, and RunAsync's continuation stops
                    // it whatever the outcome.
                    Reporter.StartMeasurement(receiver);
                    await receiver.ReceiveTransferAsync().ConfigureAwait(false);
                    // Completed is reached only if receiving returns. An exception leaves a
                    // non-end stage, which the continuation in RunAsync turns into Faulted.
                    CurrentStage = TransferStage.Completed;
                }
            }
            finally
            {
                // The finally block runs on normal completion, early returns and exceptions.
                // DisposeAll clears the managed clearables before each manager itself is disposed.
                asymmetricManager.DisposeAll();
                symmetricManager.DisposeAll();

                asymmetricManager.Dispose();
                symmetricManager.Dispose();
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Almebex.Bcl.Communication.Transfer;
using Almebex.Bcl.Communication.TransferDescription;
using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.HighLevel.Utility;
using Almebex.Bcl.Logging;
using Almebex.Bcl.Protocol;
using Almebex.Bcl.Protocol.FeatureFlags;
using Almebex.Bcl.Protocol.Transfer;
using Almebex.Bcl.Security.Certificate;
using Almebex.Bcl.Security.KeyDerivation;
using Almebex.Bcl.Utility;

namespace Almebex.Bcl.HighLevel.Transfer
{
    /// <summary>
    ///     Defines a transfer context for file transfers, independent of who is doing the initiation part of the communication.
    /// </summary>
    public abstract class TransferContext
        : PropertyChangedBase, IDisposable
    {
        private TransferStage     currentStage;
        private AggregateException fault;

        private ProtocolVersionFlag version;

        private ITransferDescription description;

        private ICertificate ownCertificate;
        private ICertificate otherCertificate;

        private CancellationTokenRegistration tokenRegistration;

        /// <summary>
        /// Kept in a field so Dispose can detach the same delegate from Settings.
        /// </summary>
        private PropertyChangedEventHandler settingsChanged;

        /// <summary>
        ///     Gets/sets the communicator used for the communication, is preinitialized by child classes.
        /// </summary>
        protected ICommunicator Communicator { get; private set; }

        protected IPasswordProvider KeyExchangePasswordProvider { get; }

        /// <summary>
        ///     Gets the used cancellation token.
        /// </summary>
        protected CancellationToken Cancel { get; }

        /// <summary>
        ///     Gets the sync(lock) object used.
        /// </summary>
        protected object Sync { get; }

        /// <summary>
        /// Performs the protocol steps; it is called exactly once, from RunAsync. Faults are
        /// recorded by the continuation in RunAsync, not here.
        /// </summary>
        protected abstract Task RunTransferAsync();

        /// <summary>
        ///     Gets the utility context, which is providing the utility factories.
        /// </summary>
        protected FactoryCatalog Factories { get; }

        /// <summary>
        /// Keyed by element id and shared with the sender or receiver. All values are closed when a
        /// run ends and disposed with the context.
        /// </summary>
        protected IDictionary<ulong, Stream> Streams { get; }

        /// <summary>
        ///     Determines if this instance has been disposed.
        /// </summary>
        public bool IsDisposed { get; private set; }

        /// <summary>
        ///     Gets the used settings instance - configured by the setter.
        /// </summary>
        public TechnicalSettingCatalog Settings { get; }

        /// <summary>
        ///     Gets the reporter used to report the transfer progress.
        /// </summary>
        public TransferProgressReporter Reporter { get; }

        /// <summary>
        ///     Gets the current stage of the transfer.
        /// </summary>
        public TransferStage CurrentStage
        {
            get => currentStage;
            protected set
            {
                // Notifications fire only on an actual change. The setter takes no lock itself, so
                // only callers that hold Sync are serialised.
                if (currentStage != value)
                {
                    currentStage = value;
                    RaisePropertyChanged(nameof(CurrentStage));
                }
            }
        }

        /// <summary>
        ///     Gets the aggregate exception representing the whole exception stack of the transfer, null if no exception occurred
        ///     while transferring.
        /// </summary>
        public AggregateException Fault
        {
            get => fault;
            private set
            {
                if (fault != value)
                {
                    fault = value;
                    RaisePropertyChanged(nameof(Fault));
                }
            }
        }

        public ProtocolVersionFlag UsedVersion
        {
            get => version;
            protected set
            {
                if (version != value)
                {
                    version = value;
                    RaisePropertyChanged(nameof(UsedVersion));
                }
            }
        }

        public ITransferDescription Description
        {
            get => description;
            protected set
            {
                if (description != value)
                {
                    description = value;
                    RaisePropertyChanged(nameof(Description));
                }
            }
        }

        public ICertificate OwnCertificate
        {
            get => ownCertificate;
            protected set
            {
                if (ownCertificate != value)
                {
                    ownCertificate = value;
                    RaisePropertyChanged(nameof(OwnCertificate));
                }
            }
        }

        public ICertificate OtherCertificate
        {
            get => otherCertificate;
            protected set
            {
                if (otherCertificate != value)
                {
                    otherCertificate = value;
                    RaisePropertyChanged(nameof(OtherCertificate));
                }
            }
        }

        /// <summary>
        ///     Constructs a new <see cref="TransferContext" />
        /// </summary>
        /// <param name="Settings">The technical setting catalog, used for technical details of the transfer execution.</param>
        /// <param name="Factories">The utility context, containing factories for several generic utility logic.</param>
        /// <param name="Cancel">A cancellation token, used to abort the whole transfer if it is flagged to cancel.</param>
        /// <param name="KeyExchangePasswordProvider">
        ///     The password provider which is used for some key exchange algorithms, may be null if
        ///     an algorithm using passwords isn't used.
        /// </param>
        protected TransferContext(TechnicalSettingCatalog Settings,
                                  FactoryCatalog Factories,
                                  CancellationToken Cancel,
                                  IPasswordProvider KeyExchangePasswordProvider = null)
        {
            this.Settings = Settings ?? throw new ArgumentNullException(nameof(Settings));
            this.Factories = Factories ?? throw new ArgumentNullException(nameof(Factories));
            this.KeyExchangePasswordProvider = KeyExchangePasswordProvider;
            this.Cancel = Cancel;

            IsDisposed = false;
            currentStage = TransferStage.Created;
            Sync = new object();
            Reporter = new TransferProgressReporter(Cancel, 10, 500);
            Streams = new Dictionary<ulong, Stream>();
        }

        /// <summary>
        ///     Starts the transfer, returns a task for the transfer.
        /// </summary>
        /// <returns>A task representing the transfer.</returns>
        public Task RunAsync()
        {
            // The check and the move to Initiated happen under one lock, so of two concurrent
            // calls only one can start the transfer.
            lock (Sync)
            {
                if (IsDisposed) { throw new ObjectDisposedException(nameof(TransferContext)); }
                if (CurrentStage != TransferStage.Created) { throw new InvalidOperationException("The transfer has already been started."); }
                CurrentStage = TransferStage.Initiated;
            }

            // The continuation runs whether the run completed, faulted or was cancelled, and is
            // the single cleanup point for each run.
            return RunTransferAsync()
               .ContinueWith(x =>
                             {
                                 // The connection is aborted on every outcome, including success.
                                 Communicator?.AbortConnection();
                                 lock (Sync)
                                 {
                                     tokenRegistration.Unregister();
                                     Reporter.StopMeasurement();
                                     // Streams are closed but stay in the dictionary. Dispose
                                     // later disposes them as well.
                                     foreach (var file in Streams.Values)
                                     {
                                         file.Close();
                                     }

                                     if (x.Exception != null)
                                     {
                                         // Flattening turns nested AggregateExceptions from
                                         // awaited tasks into a single list.
                                         Fault = x.Exception.Flatten();
                                     }

                                     // A fault only replaces stages that are not final. A fault
                                     // after Refused or Cancelled keeps that stage.
                                     if (NotAtAnEndStage() && x.IsFaulted)
                                     {
                                         CurrentStage = TransferStage.Faulted;
                                     }

                                     Logger.Log(this, LogLevel.Information, $"Transfer is completed with stage {CurrentStage}");

                                     // Rethrowing makes the task returned by RunAsync faulted.
                                     // Without DoThrowOnFault that task completes normally, and
                                     // callers must read Fault and CurrentStage.
                                     if (Settings.DoThrowOnFault && x.Exception != null) { throw Fault; }
                                 }
                             });
        }

        /// <summary>
        ///     Frees the resources uesd by this instance - calls the dispose function.
        /// </summary>
        public void Dispose()
        {
            // Holding Sync keeps Dispose from interleaving with the run cleanup or the
            // cancellation callback.
            lock (Sync) { Dispose(true); }
        }

        /// <summary>
        ///     Sets a communicator up for usage for this context.
        /// </summary>
        /// <param name="Communicator">The communicator to be set up</param>
        protected void SetUpCommunicator(ICommunicator Communicator)
        {
            lock (Sync)
            {
                if (this.Communicator != null) { throw new InvalidOperationException("Cant set up communicator twice."); }

                this.Communicator = Communicator;

                // The limits are applied now and then kept in step with later Settings changes.
                this.Communicator.SendSpeedLimit = Settings.SendSpeedLimit;
                this.Communicator.ReceiveSpeedLimit = Settings.ReceiveSpeedLimit;

                settingsChanged = (sender, args) =>
                                            {
                                                if (args.PropertyName == nameof(Settings.SendSpeedLimit))
                                                {
                                                    this.Communicator.SendSpeedLimit = Settings.SendSpeedLimit;
                                                }
                                                else if (args.PropertyName == nameof(Settings.ReceiveSpeedLimit))
                                                {
                                                    this.Communicator.ReceiveSpeedLimit = Settings.ReceiveSpeedLimit;
                                                }
                                            };
                Settings.PropertyChanged += settingsChanged;

                // If the token is already cancelled, Register runs the callback immediately on
                // this thread. The callback re-enters Sync, which Monitor allows for the same
                // thread.
                tokenRegistration = Cancel.Register(() =>
                                                    {
                                                        lock (Sync)
                                                        {
                                                            // Cancellation never overwrites an end stage such as
                                                            // Completed or Refused.
                                                            if (NotAtAnEndStage()) { CurrentStage = TransferStage.Cancelled; }

                                                            Communicator?.AbortConnection();
                                                        }
                                                    });
            }
        }

        /// <summary>
        /// Used by the initiator and by a listener serving a requested transfer. It sends the
        /// description, waits for the answer, prepares streams for resuming, then sends the files.
        /// </summary>
        protected virtual async Task HandleInitiatingTransferAsync(ICommunicationContext Context)
        {
            CurrentStage = TransferStage.WaitingForOtherSideApproval;
            var descriptor = new TransferDescriptionInitiator(Context, Factories.ArrayFactory);
            await descriptor.SendDescriptionAsync(Description).ConfigureAwait(false);

            // A refusal ends the run as Refused, with no data sent.
            if (!await descriptor.ReceiveAnswerAsync(Description).ConfigureAwait(false))
            {
                CurrentStage = TransferStage.Refused;
                return;
            }

            foreach (var file in Description.Elements)
            {
                if (file.Value.Type == ElementType.File && file.Value.CompletedSize > 0)
                {
                    // With Size 1000, a CompletedSize of 1000 removes the stream so that file is
                    // not sent. A CompletedSize of 400 seeks to 400, which needs a seekable
                    // stream.
                    if (file.Value.CompletedSize == file.Value.Size)
                    {
                        Streams[file.Value.ID].Close();
                        Streams[file.Value.ID].Dispose();
                        Streams.Remove(file.Value.ID);
                    }
                    else
                    {
                        Streams[file.Value.ID].Seek((long)file.Value.CompletedSize, SeekOrigin.Begin);
                    }
                }
            }

            CurrentStage = TransferStage.Transfer;
            var sender = new TransferSender(Context, Description, Streams, Cancel, Factories.ArrayFactory);
            Reporter.StartMeasurement(sender);
            await sender.SendTransferAsync().ConfigureAwait(false);
            CurrentStage = TransferStage.Completed;
        }

        /// <summary>
        ///     Performs the actual freeing of used resources.
        /// </summary>
        /// <param name="disposing">Determines if the class is disposing of resources, or if it is only collecting.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing after the first.
            if (!IsDisposed)
            {
                IsDisposed = true;
                if (disposing)
                {
                    OwnCertificate?.Clear();
                    Communicator?.Dispose();

                    Reporter.Dispose();

                    // Unregistering a default registration, when no communicator was set up, does
                    // nothing.
                    tokenRegistration.Unregister();
                    // Detaching stops setting changes from reaching the disposed communicator. If
                    // no communicator was set up, the handler is null and removing it does
                    // nothing.
                    Settings.PropertyChanged -= settingsChanged;
                    foreach (var stream in Streams.Values)
                    {
                        stream.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// End stages are those the run cannot leave. Cancellation and faults only change the stage
        /// while this returns true.
        /// </summary>
        protected virtual bool NotAtAnEndStage()
        {

            return CurrentStage != TransferStage.CertificateNotTrusted
                && CurrentStage != TransferStage.CertificateNotTrustedByOtherSide
                && CurrentStage != TransferStage.Completed
                && CurrentStage != TransferStage.Faulted
                && CurrentStage != TransferStage.Refused
                && CurrentStage != TransferStage.Cancelled;
        }
    }
}

/*
 * Runs a console receiver that waits for incoming connections and takes each accepted one through
 * a fixed sequence of protocol stages before saving the received data to disk. Listen polls for a
 * key press or a pending connection, and hands each connection to HandleNext, which calls Receive.
 * Receive chains handshake, key negotiation, key exchange, feature negotiation, transfer
 * description and transfer, each feeding its context or result to the next. Sensitive objects
 * returned by the stages are kept in a shared list and cleared when a connection ends. Console
 * prompts during the description stage decide where files go and whether existing files are
 * overwritten, resumed or the transfer refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Open.Nat;
using Almebex.Bcl.Communication.Cipher;
using Almebex.Bcl.Communication.FeatureNegotiation;
using Almebex.Bcl.Communication.Handshake;
using Almebex.Bcl.Communication.Initiation;
using Almebex.Bcl.Communication.KeyExchange;
using Almebex.Bcl.Communication.KeyNegotiation;
using Almebex.Bcl.Communication.TransferDescription;
using Almebex.Bcl.Communication.Transfer;
using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Protocol;
using Almebex.Bcl.Security.Certificate;
using Almebex.Bcl.Security.Utility;
using Almebex.Bcl.Security.Authentication;
using Almebex.Bcl.Utility.Arrays;
using Almebex.Bcl.Dataflow.Pipeline;
using System.Buffers;
using System.Diagnostics;
using Almebex.Bcl.Protocol.Transfer;
using Almebex.Cli.Common;
using Almebex.Cli.Utility;
using Almebex.Bcl.Security.KeyDerivation;

namespace Almebex.Cli.Listening
{
    public class CliListener : IDisposable
    {
        /// <summary>
        /// Source of every port, timeout, buffer and cancellation value read below; the constructor
        /// rejects null, so later code reads it without checks.
        /// </summary>
        protected ListenerSettings Settings { get; }
        /// <summary>
        /// Built once from the common settings and reused by the handshake, key exchange and
        /// transfer stages, so all of them share the same cancellation token and buffer sizes.
        /// </summary>
        protected PipelineSettings PipelineSettings { get; }

        /// <summary>
        /// Assigned only inside Listen; until then it is null, so IsTransferAvailable and Stop must
        /// not run before Listen has created it.
        /// </summary>
        protected Listener Listener { get; set; }
        /// <summary>
        /// Lock object shared by IsTransferAvailable and Stop so a connection check never overlaps
        /// with stopping the listener.
        /// </summary>
        protected object Sync { get; }

        /// <summary>
        /// Stays null unless UPnP is enabled; Listen prints it only when it has been set.
        /// </summary>
        protected IPAddress ExternalIp { get; set; }

        /// <summary>
        /// Objects from the current connection's stages that must be cleared when no longer needed;
        /// Receive replaces the handshake's entries after key exchange and empties the list when
        /// the connection ends.
        /// </summary>
        protected List<IClearable> Clearables { get; }

        public bool IsTransferAvailable
        {
            get
            {
                lock (Sync)
                {
                    // Reads Listener, so this throws if accessed before Listen has assigned it.
                    return Listener.IsConnectionAvailable;
                }
            }
        }

        public CliListener(ListenerSettings Settings)
        {
            this.Settings = Settings ?? throw new ArgumentNullException(nameof(Settings));
            Sync = new object();
            ExternalIp = null;
            // Copies the cancellation token, buffer size, per-task message limit and parallelism
            // out of the common settings into one object.
            PipelineSettings = new PipelineSettings(Settings.CommonSettings.Cancel.Token, Settings.CommonSettings.BufferSize, Settings.CommonSettings.MaxMessagesPerTask, Settings.CommonSettings.Parallelism);
            Clearables = new List<IClearable>();
        }

        public virtual void Listen()
        {
            try
            {
                // With UPnP, the listener binds to the address returned by the port mapping, and
                // the router's external address is fetched for display; both calls use the same
                // timeout.
                if (Settings.IsUpnpEnabled) // if UPNP is enabled create our own listener from UPNP mapping
                {
                    IPAddress mapping = Upnp.Instance.AddMapping(Protocol.Tcp, Settings.Port, Settings.Port, Settings.UpnpTimeout);
                    ExternalIp = Upnp.Instance.GetExternalIP(Settings.UpnpTimeout);
                    Listener = new Listener(mapping, Settings.Port);
                }
                else // else just use the given ip and port
                {
                    Listener = new Listener(Settings.Ip, Settings.Port);
                }
                // Any non-Escape key works as the starting value, since only Escape ends the loop.
                ConsoleKey key = ConsoleKey.Enter; // just give a random value
                ConsoleWriter.WriteLine($"Listening on {Listener.IP}:{Listener.Port}. Press ESC to stop.");
                if (ExternalIp != null)
                {
                    ConsoleWriter.WriteLine($"External IP: {ExternalIp}");
                }

                do
                {
                    // Polls every 250 ms until either a key press or a pending connection appears,
                    // so the loop reacts to whichever comes first.
                    while (!ConsoleReader.IsKeyAvailable() && !Listener.IsConnectionAvailable)
                    {
                        Thread.Sleep(250);
                    }

                    // A key is consumed only when one is waiting; otherwise key keeps its previous
                    // value, which is never Escape inside the loop.
                    if (ConsoleReader.IsKeyAvailable())
                    {
                        key = ConsoleReader.ReadKey();
                    }
                    // If Escape was pressed while a connection was also pending, the connection is
                    // not handled and the loop ends.
                    if (Listener.IsConnectionAvailable && key != ConsoleKey.Escape)
                    {
                        // HandleNext returns true when the user declines to continue; that is
                        // turned into Escape so the loop and the stop branch below treat both
                        // cases alike.
                        key = HandleNext() ? ConsoleKey.Escape : key;
                        if (key != ConsoleKey.Escape)
                        {
                            CliLogger.Log("Continuing listening...");
                            ConsoleWriter.WriteLine();
                            ConsoleWriter.WriteLine($"Listening on {Listener.IP}:{Listener.Port}. Press ESC to stop.");
                            if (ExternalIp != null)
                            {
                                ConsoleWriter.WriteLine($"External IP: {ExternalIp}");
                            }
                        }
                    }
                } while (key != ConsoleKey.Escape);
                // The loop only exits with Escape, so this branch always runs once the loop
                // finishes normally.
                if (key == ConsoleKey.Escape)
                {
                    ConsoleWriter.WriteLine("Stopping...");
                    Stop();
                }
            }
            catch (NatDeviceNotFoundException)
            {
                ConsoleWriter.WriteLine("Could not find UPNP device.");
            }
            catch (MappingException)
            {
                ConsoleWriter.WriteLine("An error occured during UPNP mapping.");
            }
            catch (AggregateException ae)
            {
                ConsoleWriter.WriteLine("An error has occured.");
                // Flattening collapses nested aggregates so the handler below sees each underlying
                // exception directly.
                AggregateException flat = ae.Flatten();
                try
                {
                    // Handle throws a new AggregateException holding the exceptions for which the
                    // callback returns false; the surrounding catch prints that one in full.
                    flat.Handle(ex =>
                    {
                        if (ex is NatDeviceNotFoundException)
                        {
                            ConsoleWriter.WriteLine("Could not find UPNP device.");
                            return true;
                        }
                        else if (ex is MappingException)
                        {
                            ConsoleWriter.WriteLine("An error occured during UPNP mapping.");
                            return true;
                        }

                        return false;
                    });
                }
                catch (Exception ex)
                {
                    ConsoleWriter.WriteLine(ex.ToString());
                }
            }
            catch (Exception ex)
            {
                ConsoleWriter.WriteLine($"An error has occured: {ex.Message}");
                ConsoleWriter.WriteLine(ex.ToString());
            }
            finally
            {
                // Mappings are released here whether Listen ended normally or by any caught
                // exception, so a failed run does not leave the port mapped.
                if (Settings.IsUpnpEnabled)
                {
                    try
                    {
                        Upnp.Instance.ReleaseAll(Settings.UpnpTimeout);
                    }
                    catch (Exception ex)
                    {
                        ConsoleWriter.WriteLine($"A problem occured when releasing UPNP mappings: {ex}");
                    }
                }
            }
        }

        protected virtual void Stop()
        {
            // Holds the same lock as IsTransferAvailable so the listener is not stopped while
            // another thread reads its connection state.
            lock (Sync)
            {
                Listener.Stop();
                Upnp.Instance.ReleaseAll(Settings.UpnpTimeout);
            }
        }

        protected virtual bool HandleNext()
        {
            // Any exception escaping the connection work is passed to the console exception
            // display for both delegate slots instead of propagating out of HandleNext.
            CommonMethods.DisplayFlattenedExceptions(() =>
            {
                // Blocks until the next pending connection is available, which Listen already
                // checked before calling.
                ICommunicator communicator = Listener.GetNextConnectionAsync().Result;
                // Receive runs as the cancellable work; the abort callback aborts and disposes the
                // communicator so an interrupted transfer releases the connection.
                CommonMethods.RunCancellableMethod("Connection received.", cancellationTokenSource =>
                {
                    try
                    {
                        return Receive(communicator);
                    }
                    finally
                    {
                        // Cancels the source handed in by the helper once Receive ends, whether it
                        // returned or threw.
                        cancellationTokenSource.Cancel();
                    }
                }, result =>
                {
                    // Converts bytes to megabytes, divides by seconds and multiplies by 8 for
                    // megabits; for example 250,000,000 bytes in 20 seconds gives 250 / 20 × 8 =
                    // 100 megabit/s.
                    double speed = (result.TransferredBytes / 1000d / 1000d) / result.Elapsed.TotalSeconds * 8;
                    // Minutes is the minutes component of the TimeSpan and seconds are padded to
                    // two digits, so 95 seconds prints as 1:35.
                    ConsoleWriter.WriteLine($"Transfer finished, elapsed time: {result.Elapsed.Minutes}:{result.Elapsed.Seconds:00}, average speed: {speed:N2} megabit/s");
                }, () =>
                {
                    communicator?.AbortConnection();
                    communicator?.Dispose();
                });
            }, CommonMethods.ConsoleExceptionDisplay, CommonMethods.ConsoleExceptionDisplay);
            ConsoleWriter.WriteLine();
            ConsoleWriter.Write("Continue listening? [y / N] ");
            // Only "y", in any case, continues; any other answer including an empty line returns
            // true, which Listen treats as a request to stop.
            return !string.Equals(Console.ReadLine(), "y", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Ranks File above Stream above every other type, which count as equal; used with
        /// OrderByDescending, it lists files first, then streams, then folders.
        /// </summary>
        private class ElementComparer : IComparer<ElementType>
        {
            public int Compare(ElementType x, ElementType y)
            {
                if (x == y)
                {
                    return 0;
                }
                // Checked before the Stream tests, so a File against a Stream returns 1 and the
                // file ranks higher.
                if (x == ElementType.File) return 1;
                if (y == ElementType.File) return -1;
                if (x == ElementType.Stream) return 1;
                if (y == ElementType.Stream) return -1;

                return 0;
            }
        }

        /// <summary>
        /// Each stage blocks on its task, so failures arrive wrapped in AggregateException and are
        /// translated below into InformationalException messages for the user.
        /// </summary>
        protected virtual (TimeSpan Elapsed, ulong TransferredBytes) Receive(ICommunicator Connection)
        {
            try
            {
                // Limits are set before the handshake so every stage, not only the data transfer,
                // runs under them.
                Connection.SendSpeedLimit = Settings.CommonSettings.SendSpeedLimit;
                Connection.ReceiveSpeedLimit = Settings.CommonSettings.ReceiveSpeedLimit;
                // listen for handshake
                ICommunicationContext context = Handshake(Connection);
                // listen for key negotiation
                IKeyNegotiationResult negotiationResult = KeyNegotiation(context);
                // listen for key exchange
                IKeyExchangeResult exchangeResult = KeyExchange(context, negotiationResult);

                // clean up clearables so that the key exchange's ones will be added
                foreach (IClearable clearable in Clearables)
                {
                    // Entries already cleared are skipped so nothing is cleared twice.
                    if (!clearable.IsCleared)
                    {
                        clearable.Clear();
                    }
                }
                Clearables.Clear();
                // From here until the finally block, only the key exchange's clearables are
                // tracked.
                Clearables.AddRange(exchangeResult.Clearables);
                // listen for feature negotiation
                ICommunicationContext FeatureContext = FeatureNegotiation(exchangeResult);

                (ITransferDescription Description, IDictionary<ulong, Stream> Streams) = TransferDescription(FeatureContext);
                try
                {
                    ConsoleWriter.WriteLine("Starting transfer...");
                    return Transfer(FeatureContext, Description, Streams);
                }
                finally
                {
                    // The streams are closed here after the transfer, whether it succeeded or
                    // threw; TransferDescription only closes them itself when it fails.
                    foreach (KeyValuePair<ulong, Stream> pair in Streams)
                    {
                        pair.Value.Close();
                        pair.Value.Dispose();
                    }
                }
            }
            catch (AggregateException ae)
            {
                AggregateException flat = ae.Flatten();
                // Only the first inner exception of the flattened aggregate is checked; a match
                // becomes an InformationalException, and anything unmatched is rethrown as the
                // original aggregate.
                if (flat.InnerException is CommunicationException)
                {
                    throw new InformationalException("An error occured during communication.", flat);
                }
                else if (flat.InnerException is MessageAuthenticationFailedException)
                {
                    throw new InformationalException("A message failed to authenticate, connection was aborted.", flat);
                }
                else if (flat.InnerException is TimeoutException)
                {
                    throw new InformationalException("The network communication timed out.", flat);
                }
                else if (flat.InnerException is HandshakeRefusedException)
                {
                    throw new InformationalException("Handshake was refused by the other side.", flat);
                }
                else if (flat.InnerException is PasswordInputCancelledException)
                {
                    throw new InformationalException("Password input cancelled.", flat);
                }
                else if (flat.InnerException is UntrustedCertificateException ute)
                {
                    // A locally untrusted certificate means this side rejected it; otherwise the
                    // other side closed the connection, which the message treats as its own
                    // rejection.
                    if (ute.IsLocallyUntrusted)
                    {
                        throw new InformationalException("Certificate was not trusted, connection aborted.");
                    }
                    else
                    {
                        throw new InformationalException("The connection was closed. This probably means the other side did not trust the certificate.", flat);
                    }
                }
                else if (flat.InnerException is KeyNegotiationRefusedException)
                {
                    throw new InformationalException("Key negotiation was refused by the other side.", flat);
                }
                else if (flat.InnerException is FeatureNegotiationRefusedException)
                {
                    throw new InformationalException("Feature negotiation was refused by the other side.", flat);
                }
                else if (flat.InnerException is TransferRefusedException)
                {
                    throw new InformationalException("The transfer was refused by the other side.", flat);
                }
                else if (flat.InnerException is TransferRequestedException trq)
                {
                    throw new InformationalException($"The initiator requested a transfer ({trq.TransferName}), but transfer requests are not currently supported.", flat);
                }

                throw;
            }
            finally
            {
                // Runs on success as well as failure, so the connection is always aborted once
                // Receive ends and every tracked clearable is cleared.
                Connection.AbortConnection();
                // clear all remaining clearables
                foreach (IClearable clearable in Clearables)
                {
                    if (!clearable.IsCleared)
                    {
                        clearable.Clear();
                    }
                }
                Clearables.Clear();
            }
        }

        protected virtual ICommunicationContext Handshake(ICommunicator Communicator)
        {
            // The settings' Manager is passed for two separate parameters; a fresh certificate
            // factory supplies the recommended certificate set.
            HandshakeHandler listener = new HandshakeHandler(Settings.CommonSettings.Manager, Settings.CommonSettings.Manager, new AlmebexCertificateFactory(), new AlmebexCertificateFactory().GetAllRecommended(), new PooledArrayFactory(ArrayPool<byte>.Shared));
            // Prints the name and signature of whichever local certificate the handshake selects.
            listener.OnCertificateSelected += (_, certificate) =>
            {
                ConsoleWriter.WriteLine($"Name in your certificate: {certificate.ClientName}, signature: {certificate.Signature}");
            };
            // Blocks until the initiator's handshake completes, using the shared pipeline settings
            // and the send, receive and ending timeouts from the common settings.
            ICertificateExchangeResult handshakeResult = listener.ListenForHandshakeAsync(Communicator, PipelineSettings, Settings.CommonSettings.Cancel.Token, Settings.CommonSettings.SendTimeout, Settings.CommonSettings.ReceiveTimeout, Settings.CommonSettings.EndingTimeout).Result;
            // These are cleared by Receive after key exchange, once the handshake material is no
            // longer needed.
            Clearables.AddRange(handshakeResult.Clearables);

            return handshakeResult.CommunicationContext;
        }

        protected virtual IKeyNegotiationResult KeyNegotiation(ICommunicationContext Context)
        {
            // Chooses a key exchange and a cipher from the configured lists in response to the
            // initiator and prints which were agreed.
            IKeyNegotiationResult negotiationResult = new KeyNegotiationHandler(Settings.CommonSettings.Exchanges, Settings.CommonSettings.Ciphers, new PooledArrayFactory(ArrayPool<byte>.Shared)).ListenForKeyNegotiationAsync(Context).Result;
            ConsoleWriter.WriteLine($"Used key exchange: {negotiationResult.KeyExchange.Name}, cipher: {negotiationResult.Cipher.Name}");

            return negotiationResult;
        }

        protected virtual IKeyExchangeResult KeyExchange(ICommunicationContext Context, IKeyNegotiationResult KeyNegotiationResult)
        {
            KeyExchangeHandler exchange = new KeyExchangeHandler(KeyNegotiationResult.KeyExchange, KeyNegotiationResult.Cipher, PipelineSettings, new CipherFactory(new PooledArrayFactory(ArrayPool<byte>.Shared)), new PooledArrayFactory(ArrayPool<byte>.Shared), Settings.CommonSettings.Parameters);
            // A password provider is attached only when the negotiated exchange reports it needs
            // one; otherwise no prompt can appear.
            if (exchange.IsPasswordAcquirerNeeded)
            {
                exchange.InitialisePasswordAcquirer(new CliPasswordProvider(true));
            }

            return exchange.ListenForKeyExchangeAsync(Context).Result;
        }

        protected virtual ICommunicationContext FeatureNegotiation(IKeyExchangeResult KeyExchangeResult)
        {
            // Runs against the context produced by key exchange and returns a new context that all
            // later stages use.
            IFeatureNegotiationResult featureResult = new FeatureNegotiationHandler(Settings.CommonSettings.Features, new PooledArrayFactory(ArrayPool<byte>.Shared)).ListenForFeatureNegotiationAsync(KeyExchangeResult.Context, true).Result;
            if (featureResult.SelectedFeatures.Any())
            {
                ConsoleWriter.WriteLine($"Feature negotiation complete, selected features: {CommonMethods.AssembleListFromCollection(featureResult.SelectedFeatures, x => x.Name)}");
            }
            else
            {
                ConsoleWriter.WriteLine("Feature negotiation complete, no features were selected.");
            }

            return featureResult.Context;
        }

        /// <summary>
        /// Returns the received description plus one open stream per element to be written, keyed
        /// by element ID; on success the caller owns and closes the streams.
        /// </summary>
        protected virtual (ITransferDescription Description, IDictionary<ulong, Stream> Streams) TransferDescription(ICommunicationContext Context)
        {
            TransferDescriptionListener listener = new TransferDescriptionListener(Context, new PooledArrayFactory(ArrayPool<byte>.Shared));

            try
            {
                ITransferDescription Description = listener.ReceiveDescriptionAsync().Result;
                DisplayTransferContent(Description);
                // Stream elements have no known size in advance, so the user is warned before
                // deciding.
                if (Description.Elements.Any(x => x.Value.Type == ElementType.Stream))
                {
                    ConsoleWriter.WriteLine("WARNING: One or more elements in the transfer are stream types, and their size is unkown!");
                }
                ConsoleWriter.Write("Do you wish to accept the transfer? [Y / n] ");
                ConsoleReader.RequestInput();
                // Only "n" refuses; an empty answer or anything else accepts, matching the [Y / n]
                // default.
                if (string.Equals(ConsoleReader.GetNextLine(Settings.CommonSettings.Cancel.Token), "n", StringComparison.OrdinalIgnoreCase))
                {
                    listener.SendRefusalAsync().Wait();
                    throw new InformationalException("Transfer refused.");
                }
                ConsoleWriter.Write("Specify the save path for the transfer (empty to save to working directory): ");
                ConsoleReader.RequestInput();
                string Path = ConsoleReader.GetNextLine(Settings.CommonSettings.Cancel.Token);
                // Re-prompts until the input is empty or names an existing directory; an empty
                // answer means the current working directory.
                while (Path != string.Empty && !Directory.Exists(Path))
                {
                    ConsoleWriter.WriteLine("Directory not found, please specify an existing directory.");
                    ConsoleWriter.Write("Specify the save path for the transfer (empty to save to the working directory): ");
                    ConsoleReader.RequestInput();
                    Path = ConsoleReader.GetNextLine(Settings.CommonSettings.Cancel.Token);
                }
                if (Path == string.Empty)
                {
                    Path = Environment.CurrentDirectory;
                }
                // ID 0 is the root element and is skipped; any other element whose combined path
                // would resolve outside the save directory makes the whole transfer be refused.
                if (Description.Elements.Any(x => x.Value.ID != 0 && !IsInsideDirectory(Path, System.IO.Path.Combine(Path, x.Value.GetPath()))))
                {
                    listener.SendRefusalAsync().Wait();
                    throw new InformationalException("The transfer contains paths outside the save directory.");
                }
                // True means existing files are truncated and written from the start; false means
                // they are resumed by appending.
                bool EraseBeginning = true;
                // if at least one of the files wants to be overwritten, and the local file is bigger, we have to ask what to do
                if (Description.Elements.Any(x => x.Value.Type == ElementType.File && File.Exists(System.IO.Path.Combine(Path, x.Value.GetPath())) && (ulong)new FileInfo(System.IO.Path.Combine(Path, x.Value.GetPath())).Length > x.Value.Size))
                {
                    ConsoleWriter.WriteLine("Some files that already exist are bigger than what is in the transfer.");
                    ConsoleWriter.Write("Do you want to override, or abort? [o / A] ");
                    ConsoleReader.RequestInput();
                    string answer = ConsoleReader.GetNextLine(Settings.CommonSettings.Cancel.Token).ToLower();
                    if (answer != "override" && answer != "o")
                    {
                        listener.SendRefusalAsync().Wait();
                        throw new InformationalException("Transfer cancelled.");
                    }
                }
                // if there exist some bigger files it could have been in the previous question already, because there might be both - data and streams
                if (Description.Elements.Any(x => x.Value.Type == ElementType.Stream && File.Exists(System.IO.Path.Combine(Path, x.Value.GetPath()))))
                {
                    ConsoleWriter.WriteLine("Some files of stream type elements already exist. These elements can't be continued.");
                    ConsoleWriter.Write("Do you want to override, or abort? [o / A]");
                    ConsoleReader.RequestInput();
                    string answer = ConsoleReader.GetNextLine(Settings.CommonSettings.Cancel.Token).ToLower();
                    if (answer != "override" && answer != "o")
                    {
                        listener.SendRefusalAsync().Wait();
                        throw new InformationalException("Transfer cancelled.");
                    }
                }
                // This question is asked for any existing file, including ones already covered
                // above; any answer other than continue or abort overwrites.
                if (Description.Elements.Any(x => x.Value.Type == ElementType.File && File.Exists(System.IO.Path.Combine(Path, x.Value.GetPath()))))
                {
                    ConsoleWriter.WriteLine("Some files already exist. They might be here from previous transfers.");
                    ConsoleWriter.Write("Do you want to override, continue, or abort? [O / c / a] ");
                    ConsoleReader.RequestInput();
                    string answer = ConsoleReader.GetNextLine(Settings.CommonSettings.Cancel.Token).ToLower();
                    if (answer == "continue" || answer == "c")
                    {
                        EraseBeginning = false;
                    }
                    else if (answer == "abort" || answer == "a")
                    {
                        listener.SendRefusalAsync().Wait();
                        throw new InformationalException("Transfer cancelled.");
                    }
                    else
                    {
                        EraseBeginning = true;
                    }
                }

                Dictionary<ulong, Stream> Streams = new Dictionary<ulong, Stream>();
                try
                {
                    // Folders are created first so every file stream opened below has its parent
                    // directory; the root (ID 0) maps to the save path itself.
                    foreach (KeyValuePair<ulong, ITransferElement> pair in Description.Elements) // create all directories
                    {
                        if (pair.Value.Type == ElementType.Folder && pair.Value.ID != 0)
                        {
                            Directory.CreateDirectory(System.IO.Path.Combine(Path, pair.Value.GetPath()));
                        }
                    }
                    List<ITransferElement> ContinuedElements = new List<ITransferElement>();
                    foreach (KeyValuePair<ulong, ITransferElement> pair in Description.Elements)
                    {
                        if (pair.Value.Type != ElementType.Folder)
                        {
                            string FilePath = System.IO.Path.Combine(Path, pair.Value.GetPath());
                            // A file is resumed only if the user chose continue and its local
                            // length is greater than 0 and no larger than the incoming size; empty
                            // or missing files fall through to Create.
                            if (pair.Value.Type == ElementType.File && !EraseBeginning && File.Exists(FilePath) && new FileInfo(FilePath).Length > 0 && (ulong)new FileInfo(FilePath).Length <= pair.Value.Size)
                            {
                                // Example: incoming size 1000 with 400 bytes on disk opens an
                                // append stream and marks 400 as completed; with exactly 1000
                                // bytes no stream is added and the element is only marked
                                // complete.
                                if ((ulong)new FileInfo(FilePath).Length < pair.Value.Size)
                                {
                                    Streams.Add(pair.Key, new FileStream(FilePath, FileMode.Append));
                                }
                                pair.Value.CompletedSize = (ulong)new FileInfo(FilePath).Length;
                                ContinuedElements.Add(pair.Value);
                            }
                            else
                            {
                                // Create truncates an existing file, so this covers both new files
                                // and files chosen for overwrite.
                                Streams.Add(pair.Key, new FileStream(FilePath, FileMode.Create));
                            }
                        }
                    }
                    if (ContinuedElements.Count > 0)
                    {
                        // The list of resumed elements is passed with the acceptance, with their
                        // completed sizes set above.
                        listener.SendAcceptanceAsync(ContinuedElements).Wait();
                    }
                    else
                    {
                        listener.SendAcceptanceAsync().Wait();
                    }

                    return (Description, Streams);
                }
                catch
                {
                    // If opening a stream or sending acceptance fails, the streams opened so far
                    // are closed here because the caller never receives them.
                    foreach (KeyValuePair<ulong, Stream> pair in Streams)
                    {
                        pair.Value.Close();
                        pair.Value.Dispose();
                    }
                    throw;
                }
            }
            catch (AggregateException ae)
            {
                // A transfer request from the initiator is answered with a refusal before the
                // exception is passed on; Receive then turns it into its own message.
                if (ae.Flatten().InnerException is TransferRequestedException)
                {
                    listener.SendRefusalAsync().Wait();
                }

                throw;
            }
        }

        protected virtual (TimeSpan Elapsed, ulong TransferredBytes) Transfer(ICommunicationContext Context, ITransferDescription Description, IDictionary<ulong, Stream> Streams)
        {
            // Bytes already on disk from resumed files are summed before the transfer so they can
            // be subtracted from the final total.
            ulong PreCompleted = 0;
            foreach (KeyValuePair<ulong, ITransferElement> pair in Description.Elements)
            {
                PreCompleted += pair.Value.CompletedSize;
            }
            TransferReceiver Receiver = new TransferReceiver(Context, Description, Streams, PipelineSettings.Token, new PooledArrayFactory(ArrayPool<byte>.Shared));
            Stopwatch stop = new Stopwatch();
            // The painter draws progress from the receiver, with an interval argument of 1000
            // passed when automatic display starts.
            ProgressPainter painter = new ProgressPainter(Receiver, Settings.CommonSettings.Cancel.Token);
            try
            {
                painter.StartAutomaticDisplaying(1000);

                stop.Start();
                Receiver.ReceiveTransferAsync().Wait();
                stop.Stop();

                // Compute total transferred
                ulong completed = 0;
                foreach (KeyValuePair<ulong, ITransferElement> pair in Description.Elements)
                {
                    completed += pair.Value.CompletedSize;
                }

                // Returns only the bytes received in this session: a file resumed at 400 of 1000
                // bytes gives 1000 − 400 = 600.
                return (stop.Elapsed, completed - PreCompleted);
            }
            finally
            {
                painter.StopAutomaticDisplaying();
                painter.ClearCurrentConsoleLine();
                stop.Stop();
                // The finally block stops the progress display, clears its console line and
                // disconnects the processor whether the transfer succeeded or threw.
                Context.Processor.Disconnect();
            }
        }

        private static bool IsInsideDirectory(string BaseDirectory, string FilePath)
        {
            // The base is trimmed of trailing separators and given exactly one back, so "C:\data"
            // does not count as containing "C:\database\x".
            string fullBase = System.IO.Path.GetFullPath(BaseDirectory).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            // GetFullPath resolves ".." segments, so an element path such as "..\x" is compared by
            // where it really points.
            string fullPath = System.IO.Path.GetFullPath(FilePath);
            // The prefix comparison ignores case.
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        protected virtual void DisplayTransferContent(ITransferDescription Description)
        {
            ConsoleWriter.WriteLine();
            ConsoleWriter.WriteLine("Elements of the transfer:");
            // display the topmost items first
            RecursiveDisplay(Description.Elements[0].Children.OrderByDescending(x => x.Type, new ElementComparer()), string.Empty, true);
            ConsoleWriter.WriteLine();
            // write the name of the transfer and total size of the transfer
            ConsoleWriter.WriteLine($"Transfer name: {Description.Name}, Total size: {Description.Elements.Sum(x => (double)x.Value.Size) / 1024d / 1024d:F} MiB");
        }

        /// <summary>
        /// Draws one level of the tree and recurses into folders; First is true only for the top
        /// level, where folders get no spacer line before them.
        /// </summary>
        private void RecursiveDisplay(IEnumerable<ITransferElement> Elements, string Indentation, bool First)
        {
            foreach (ITransferElement element in Elements)
            {
                string WritedLine = Indentation;
                string NextIndentation = Indentation;
                // if we are at the last iteration
                if (element == Elements.Last())
                {
                    WritedLine += $"└─── ";
                    NextIndentation += $"     ";
                }
                else
                {
                    WritedLine += $"├─── ";
                    NextIndentation += $"│    ";
                }
                if (element.Type == ElementType.Folder)
                {
                    // Below the top level, a bar-only spacer line separates a folder from the
                    // entries before it, unless it is the first entry of its level.
                    if (!First && element != Elements.First())
                    {
                        ConsoleWriter.WriteLine(Indentation + "│");
                    }
                    ConsoleWriter.WriteLine($"{WritedLine}{element.Name}   [Folder]");
                    RecursiveDisplay(element.Children.OrderByDescending(x => x.Type, new ElementComparer()), NextIndentation, false);
                }
                else if (element.Type == ElementType.File)
                {
                    // Integer division truncates, so a 1500-byte file shows as 1 KiB and anything
                    // under 1024 bytes as 0 KiB.
                    ConsoleWriter.WriteLine($"{WritedLine}{element.Name}   [Size: {element.Size / 1024} KiB]");
                }
                else if (element.Type == ElementType.Stream)
                {
                    ConsoleWriter.WriteLine($"{WritedLine}{element.Name}   [Stream]");
                }
            }
        }



        #region IDisposable Support

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Listener may still be null if Listen never ran, hence the null check; the shared
                // cancellation source is disposed here, so the settings' token cannot be used
                // after this.
                Listener?.Stop();
                Settings.CommonSettings.Cancel.Dispose();
            }
        }

        #endregion
    }
}

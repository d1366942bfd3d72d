/*
 * Runs the sending side of a transfer: connects, then takes the connection through handshake, key
 * negotiation, key exchange, feature negotiation, transfer description and data transfer, each
 * stage using the context from the one before. Every stage blocks on async calls through Result or
 * Wait, so failures arrive as AggregateException, which Sender maps to InformationalException
 * messages. Secrets from the handshake and key exchange are gathered in Clearables and wiped when
 * no longer needed. The file streams in the settings are closed on success and on failure alike.
 */
using Almebex.Bcl.Communication.Cipher;
using Almebex.Bcl.Communication.FeatureNegotiation;
using Almebex.Bcl.Communication.Handshake;
using Almebex.Bcl.Communication.Initiation;
using Almebex.Bcl.Communication.KeyExchange;
using Almebex.Bcl.Communication.KeyNegotiation;
using Almebex.Bcl.Communication.Transfer;
using Almebex.Bcl.Communication.TransferDescription;
using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Dataflow.Pipeline;
using Almebex.Bcl.Protocol;
using Almebex.Bcl.Protocol.Transfer;
using Almebex.Bcl.Security.Authentication;
using Almebex.Bcl.Security.Certificate;
using Almebex.Bcl.Security.Utility;
using Almebex.Bcl.Utility.Arrays;
using Almebex.Cli.Common;
using Almebex.Cli.Utility;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

#pragma warning disable CA1006

namespace Almebex.Cli.Initiating
{
    /// <summary>
    /// Client-side logic for Almebex.
    /// </summary>
    public class CliInitiator : IDisposable
    {
        protected InitiatorSettings Settings { get; }
        protected PipelineSettings PipelineSettings { get; }
        /// <summary>
        /// Holds objects with secret material from the latest stage; Sender clears them between
        /// stages and again in its finally block.
        /// </summary>
        protected List<IClearable> Clearables { get; }

        /// <summary>
        /// Initialises the initiator using the specified settings.
        /// </summary>
        /// <param name="Settings">Settings to use.</param>
        public CliInitiator(InitiatorSettings Settings)
        {
            this.Settings = Settings;
            // The pipeline gets the common cancellation token, so cancelling
            // Settings.CommonSettings.Cancel also reaches pipeline work.
            PipelineSettings = new PipelineSettings(
                Settings.CommonSettings.Cancel.Token,
                Settings.CommonSettings.BufferSize,
                Settings.CommonSettings.MaxMessagesPerTask,
                Settings.CommonSettings.Parallelism);
            Clearables = new List<IClearable>();
        }

        /// <summary>
        /// Starts sending the file(s) to the configured listener.
        /// </summary>
        public void Send()
        {
            CommonMethods.DisplayFlattenedExceptions(
                () =>
                {
                    ConsoleWriter.WriteLine($"Connecting to {Settings.Ip?.ToString()}:{Settings.Port.ToString()}...");
                    Initiator initiator = new Initiator(Settings.Ip, Settings.Port);
                    ICommunicator connection;
                    try
                    {
                        // Result blocks until the connection is made and wraps failures in
                        // AggregateException; only a socket error becomes a readable message, and
                        // anything else is rethrown unchanged.
                        connection = initiator.InitiateCommunicationAsync().Result;
                    }
                    catch (AggregateException e)
                    {
                        if (e.InnerException is SocketException)
                        {
                            throw new InformationalException("Could not connect to the specified address.", e);
                        }
                        else
                        {
                            throw;
                        }
                    }

                    // Sender gets a completion signal that it cancels in its finally block. The
                    // third delegate prints the returned time and byte count, and the fourth
                    // cancels the shared token and aborts the connection.
                    CommonMethods.RunCancellableMethod(
                        "Sending file.",
                        cnc => Sender(connection, cnc),
                        result =>
                        {
                            // Megabits per second in decimal units: 50,000,000 bytes in 4 s gives
                            // 50 / 4 = 12.5, times 8 = 100.00 megabit/s.
                            double speed = (double)result.Bytes / 1000 / 1000 / result.Elapsed.TotalSeconds * 8;
                            // Minutes are truncated total minutes, so 75 s prints as 1:15 and 3700
                            // s as 61:40.
                            ConsoleWriter.WriteLine($"Transfer finished, elapsed time: {((int)result.Elapsed.TotalMinutes).ToString()}:{result.Elapsed.Seconds.ToString("00")}, average speed: {speed.ToString("N2")} megabit/s");
                        },
                        () =>
                        {
                            Settings.CommonSettings.Cancel.Cancel();
                            connection?.AbortConnection();
                        });
                },
                CommonMethods.ConsoleExceptionDisplay,
                CommonMethods.ConsoleExceptionDisplay);
        }
        /// <summary>
        /// Returns the elapsed transfer time and the bytes sent in this session. Its finally block
        /// aborts and disposes the connection, wipes the remaining secrets, closes the streams left
        /// in the settings and then cancels CompletitionSignal.
        /// </summary>
        protected (TimeSpan Elapsed, ulong Bytes) Sender(ICommunicator Connection, CancellationTokenSource CompletitionSignal)
        {
            try
            {
                // Apply rate limiting.
                Connection.SendSpeedLimit = Settings.CommonSettings.SendSpeedLimit;
                Connection.ReceiveSpeedLimit = Settings.CommonSettings.ReceiveSpeedLimit;

                // Start the communication.
                // Handshake.
                ICommunicationContext Context = Handshake(Connection);
                // Key negotiation
                IKeyNegotiationResult KeyNegotiationResult = KeyNegotiation(Context);
                // Key exchange
                IKeyExchangeResult KeyExchangeResult = KeyExchange(Context, KeyNegotiationResult);
                // Handshake secrets are wiped only once key exchange has finished, then replaced
                // by the key exchange's own clearables, which stay until the finally block.
                foreach (IClearable clearable in Clearables)
                {
                    if (!clearable.IsCleared)
                    {
                        clearable.Clear();
                    }
                }
                Clearables.Clear();
                Clearables.AddRange(KeyExchangeResult.Clearables);
                // Feature negotiation
                Context = FeatureNegotiation(KeyExchangeResult.Context);

                // Describe the data being sent.
                TransferDescription(Context);

                // Transfer the files
                ConsoleWriter.WriteLine("Starting transfer...");
                return Transfer(Context);
            }
            catch (AggregateException e)
            {
                // Flatten unwraps nested AggregateExceptions, so InnerException is the first
                // underlying failure from whichever stage was blocked on.
                AggregateException flattened = e.Flatten();
                if (flattened.InnerException is CommunicationException)
                {
                    throw new InformationalException("An error occured during communication.", flattened);
                }
                else if (flattened.InnerException is MessageAuthenticationFailedException)
                {
                    throw new InformationalException("A message failed to authenticate, connection was aborted.", flattened);
                }
                else if (flattened.InnerException is TimeoutException)
                {
                    throw new InformationalException("The network communication timed out.", flattened);
                }
                else if (flattened.InnerException is HandshakeRefusedException)
                {
                    throw new InformationalException("Handshake was refused by the other side.", flattened);
                }
                else if (flattened.InnerException is PasswordInputCancelledException)
                {
                    throw new InformationalException("Password input cancelled.", flattened);
                }
                else if (flattened.InnerException is UntrustedCertificateException x && x.IsLocallyUntrusted)
                {
                    throw new InformationalException("Certificate was not trusted, connection aborted.");
                }
                else if (flattened.InnerException is UntrustedCertificateException)
                {
                    throw new InformationalException("The connection was closed. This probably means the other side did not trust the certificate.", flattened);
                }
                else if (flattened.InnerException is KeyNegotiationRefusedException)
                {
                    throw new InformationalException("Key negotiation was refused by the other side.", flattened);
                }
                else if (flattened.InnerException is FeatureNegotiationRefusedException)
                {
                    throw new InformationalException("Feature negotiation was refused by the other side.", flattened);
                }
                else if (flattened.InnerException is TransferRefusedException)
                {
                    throw new InformationalException("The transfer was refused by the other side.", flattened);
                }
                else
                {
                    // An unrecognised failure propagates as the original AggregateException.
                    throw;
                }
            }
            finally
            {
                Connection.AbortConnection();
                Connection.Dispose();
                foreach (IClearable clearable in Clearables)
                {
                    if (!clearable.IsCleared)
                    {
                        clearable.Clear();
                    }
                }
                Clearables.Clear();
                // Only streams still in the dictionary are closed here; TransferDescription has
                // already closed and removed those for files the peer holds in full.
                foreach(KeyValuePair<ulong, System.IO.Stream> kvp in Settings.Streams)
                {
                    kvp.Value.Close();
                    kvp.Value.Dispose();
                }
                // Cancelled last, so anything observing the signal sees the connection, secrets
                // and streams already released.
                CompletitionSignal.Cancel();
            }
        }
        protected virtual ICommunicationContext Handshake(ICommunicator Communicator)
        {
            // Handshake.
            HandshakeHandler HsHandler = new HandshakeHandler(
                Settings.CommonSettings.Manager,
                Settings.CommonSettings.Manager,
                new AlmebexCertificateFactory(),
                new AlmebexCertificateFactory().GetAllRecommended(),
                new PooledArrayFactory(ArrayPool<byte>.Shared));
            // Prints the local certificate's name and signature when the handler reports the one
            // it selected.
            HsHandler.OnCertificateSelected += (_, certificate) => ConsoleWriter.WriteLine($"Name in your certificate: {certificate.ClientName}, signature: {certificate.Signature}");
            ICertificateExchangeResult CertificateResult = HsHandler.InitiateHandshakeAsync(
                Communicator,
                PipelineSettings,
                Settings.CommonSettings.Cancel.Token,
                Settings.CommonSettings.SendTimeout,
                Settings.CommonSettings.ReceiveTimeout,
                Settings.CommonSettings.EndingTimeout).Result;
            // These are kept for now, because Sender wipes them only after key exchange has run.
            Clearables.AddRange(CertificateResult.Clearables);
            return CertificateResult.CommunicationContext;
        }
        protected virtual IKeyNegotiationResult KeyNegotiation(ICommunicationContext Context)
        {
            IKeyNegotiationResult KeyNegotiationResult = new KeyNegotiationHandler(
                Settings.CommonSettings.Exchanges,
                Settings.CommonSettings.Ciphers,
                new PooledArrayFactory(ArrayPool<byte>.Shared))
                .InitiateKeyNegotiationAsync(Context)
                .Result;
            // The negotiated key exchange and cipher chosen here are what KeyExchange then builds
            // its handler from.
            ConsoleWriter.WriteLine($"Used key exchange: {KeyNegotiationResult.KeyExchange.Name}, cipher: {KeyNegotiationResult.Cipher.Name}");
            return KeyNegotiationResult;
        }
        protected virtual IKeyExchangeResult KeyExchange(ICommunicationContext Context, IKeyNegotiationResult KeyNegotiationResult)
        {
            KeyExchangeHandler KeHandler = new KeyExchangeHandler(
                KeyNegotiationResult.KeyExchange,
                KeyNegotiationResult.Cipher,
                PipelineSettings,
                new CipherFactory(new PooledArrayFactory(ArrayPool<byte>.Shared)),
                new PooledArrayFactory(ArrayPool<byte>.Shared),
                Settings.CommonSettings.Parameters);
            if (KeHandler.IsPasswordAcquirerNeeded)
            {
                // A console password prompt is attached only when the handler reports that this
                // exchange needs one.
                KeHandler.InitialisePasswordAcquirer(new CliPasswordProvider(true));
            }
            return KeHandler.InitiateKeyExchangeAsync(Context).Result;
        }
        protected virtual ICommunicationContext FeatureNegotiation(ICommunicationContext Context)
        {
            IFeatureNegotiationResult FnResult = new FeatureNegotiationHandler(
                Settings.CommonSettings.Features,
                new PooledArrayFactory(ArrayPool<byte>.Shared))
                .InitiateFeatureNegotiationAsync(Context)
                .Result;
            if (FnResult.SelectedFeatures.Any())
            {
                ConsoleWriter.WriteLine($"Feature negotiation complete, selected features: {CommonMethods.AssembleListFromCollection(FnResult.SelectedFeatures, x => x.Name)}");
            }
            else
            {
                ConsoleWriter.WriteLine("Feature negotiation complete, no features were selected.");
            }
            return FnResult.Context;
        }
        /// <summary>
        /// Sends the description, blocks until the peer answers, then reads each element's
        /// CompletedSize to align the file streams with what the peer already holds.
        /// </summary>
        protected virtual void TransferDescription(ICommunicationContext Context)
        {
            TransferDescriptionInitiator Tdi = new TransferDescriptionInitiator(
                Context,
                new PooledArrayFactory(ArrayPool<byte>.Shared));
            Tdi.SendDescriptionAsync(Settings.Description).Wait();
            ConsoleWriter.WriteLine("Waiting for the other side to accept the transfer...");
            if (!Tdi.ReceiveAnswerAsync(Settings.Description).Result)
            {
                // Rejected.
                throw new AggregateException(new Exception[]
                {
                    new TransferRefusedException("The transfer was refused")
                });
            }
            // Find intersection.
            foreach (KeyValuePair<ulong, ITransferElement> kvp in Settings.Description.Elements)
            {
                // Files with CompletedSize 0 are sent from the start and left alone. A complete
                // file's stream is closed and removed, and a partial one is moved past the
                // completed bytes, e.g. 4096 of 10000 resumes at offset 4096.
                if (kvp.Value.Type == ElementType.File && kvp.Value.CompletedSize > 0)
                {
                    if (kvp.Value.CompletedSize == kvp.Value.Size)
                    {
                        Settings.Streams[kvp.Value.ID].Close();
                        Settings.Streams[kvp.Value.ID].Dispose();
                        Settings.Streams.Remove(kvp.Value.ID);
                    }
                    else
                    {
                        Settings.Streams[kvp.Value.ID].Seek((long)kvp.Value.CompletedSize, System.IO.SeekOrigin.Begin);
                    }
                }
            }
        }
        protected virtual (TimeSpan Elapsed, ulong Bytes) Transfer(ICommunicationContext Context)
        {
            // Counts bytes completed before this session, so the returned count covers only this
            // run, e.g. 4096 resumed out of 10000 gives 10000 - 4096 = 5904.
            ulong start = 0;
            foreach (KeyValuePair<ulong, ITransferElement> element in Settings.Description.Elements)
            {
                start += element.Value.CompletedSize;
            }
            TransferSender sender = new TransferSender(Context, Settings.Description, Settings.Streams, PipelineSettings.Token, new PooledArrayFactory(ArrayPool<byte>.Shared));

            Stopwatch timer = new Stopwatch();
            // The painter displays progress from the sender until the finally block stops it and
            // clears its console line.
            ProgressPainter painter = new ProgressPainter(sender, Settings.CommonSettings.Cancel.Token);

            try
            {
                painter.StartAutomaticDisplaying(1000);
                timer.Start();
                sender.SendTransferAsync().Wait();
                timer.Stop();
                ulong end = 0;
                foreach(KeyValuePair<ulong, ITransferElement> element in Settings.Description.Elements)
                {
                    end += element.Value.CompletedSize;
                }
                return (timer.Elapsed, end - start);
            }
            finally
            {
                painter.StopAutomaticDisplaying();
                painter.ClearCurrentConsoleLine();
                timer.Stop();
                // The processor is disconnected on success and on failure, before Sender's finally
                // block aborts the connection.
                Context.Processor.Disconnect();
            }
        }
        /// <summary>
        /// Only the shared cancellation source is disposed. After that, calling Cancel on it, as
        /// Send's abort delegate does, throws ObjectDisposedException, so dispose only after Send
        /// returns.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Dispose inner state.
                Settings.CommonSettings.Cancel.Dispose();
            }
        }

        /// <summary>
        /// Releases the cancellation token of this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
    }
}

/*
 * Answers a received offer and handles the answer on the initiating side. A refusal queues a
 * refusal packet, closes the outgoing direction and waits up to Context.EndingTimeout for the
 * incoming direction to finish. A response first checks that the chosen entries appear in the
 * Received lists recorded by the offer-receiving methods, then sends the choice and returns its
 * MAC base. The receive-response methods check the peer's choice against the Previously offered
 * lists, or end the communication and throw HandshakeRefusedException when the peer refused.
 */
using Arrays = Almebex.Bcl.Utility.ArrayUtilities;
using System;
using System.Threading.Tasks;
using System.Runtime.ExceptionServices;
using Almebex.Bcl.Logging;
using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Protocol;
using Almebex.Bcl.Protocol.Packets;
using System.Collections.Generic;
using System.Linq;
using Almebex.Bcl.Protocol.Packets.Structure;

namespace Almebex.Bcl.Communication.Handshake
{
    public partial class Handshaker : AbstractHandshakeStage
    {
        /// <summary>
        /// Sends a handshake refusal.
        /// </summary>
        public virtual async Task SendHandshakeRefusalAsync()
        {
            try
            {
                // The refusal packet is queued before the connection is wound down, so it is sent
                // ahead of the outgoing completion.
                await Context.Processor.AddItemAsync(new HandshakePacket(ArrayFactory).CreateHandshakeRefusal(Context.OwnStructure, Context.OwnSequence)).ConfigureAwait(false);

                if (Logger.IsInformationLoggingEnabled) Logger.Log(this, LogLevel.Information, "Handshake refused.", $"{nameof(SendHandshakeRefusalAsync)}");

                // After refusing, the local side stops sending and then waits, bounded by
                // Context.EndingTimeout, for the peer to finish its side, so the refusal ends the
                // communication in an orderly way.
                await Context.Processor.CompleteOutgoingCommunicationAsync().ConfigureAwait(false);
                await Context.Processor.WaitForIncomingCommunicationCompletitionAsync(Context.EndingTimeout).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ExceptionDispatchInfo Info = GatherExceptions(ex);
                Logger.Log(this, LogLevel.Error, "An error occured during the handshake stage.", Info.SourceException, $"{nameof(SendHandshakeRefusalAsync)}");
                Info.Throw();
                throw;
            }
        }

        /// <summary>
        /// Sends a secondary handshake refusal.
        /// </summary>
        public virtual async Task SendSecondaryHandshakeRefusalAsync()
        {
            try
            {
                await Context.Processor.AddItemAsync(new HandshakePacket(ArrayFactory).CreateSecondaryHandshakeRefusal(Context.OwnStructure, Context.OwnSequence)).ConfigureAwait(false);

                if (Logger.IsInformationLoggingEnabled) Logger.Log(this, LogLevel.Information, "Secondary handshake refused.", $"{nameof(SendSecondaryHandshakeRefusalAsync)}");

                await Context.Processor.CompleteOutgoingCommunicationAsync().ConfigureAwait(false);
                // Uses the same wind-down as the primary refusal: the outgoing side is completed
                // first, then the incoming side is awaited within Context.EndingTimeout.
                await Context.Processor.WaitForIncomingCommunicationCompletitionAsync(Context.EndingTimeout).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ExceptionDispatchInfo Info = GatherExceptions(ex);
                Logger.Log(this, LogLevel.Error, "An error occured during the handshake stage.", Info.SourceException, $"{nameof(SendSecondaryHandshakeRefusalAsync)}");
                Info.Throw();
                throw;
            }
        }

        /// <summary>
        /// Sends a handshake response.
        /// </summary>
        /// <param name="ProtocolVersion">The protocol version that was selected from the list offered by the communicator previously.</param>
        /// <param name="Certificate">The certificate that was selected from the list offered by the communicator previously.</param>
        /// <param name="Algorithm">The algorithm that was selected from the list offered by the communicator previously.</param>
        /// <returns>A MAC base for further verification.</returns>
        public virtual async Task<byte[]> SendHandshakeResponseAsync(byte[] ProtocolVersion, byte[] Certificate, byte[] Algorithm)
        {
            // The argument and state checks sit outside the try block, so their exceptions reach
            // the caller without going through GatherExceptions or the error log.
            if (ProtocolVersion == null)
            {
                throw new ArgumentNullException(nameof(ProtocolVersion));
            }

            if (Certificate == null)
            {
                throw new ArgumentNullException(nameof(Certificate));
            }

            if (Algorithm == null)
            {
                throw new ArgumentNullException(nameof(Algorithm));
            }

            // A response is only possible after ReceiveHandshakeOfferAsync has recorded both lists
            // on this same instance.
            if (ReceivedProtocolVersions == null || ReceivedCertificates == null)
            {
                throw new InvalidOperationException("No handshake offer was received with this class. Receive one first.");
            }

            // The version must match an offered entry byte for byte; SequenceEqual compares
            // contents, not array references.
            if (!ReceivedProtocolVersions.Any(x => x.SequenceEqual(ProtocolVersion)))
            {
                throw new ArgumentException("The selected version was not offered originally.");
            }

            // The certificate and algorithm must both match within a single offered entry. For
            // example, if (C1, A1) and (C2, A2) were offered, selecting C1 with A2 throws, even
            // though each value was offered on its own.
            if (!ReceivedCertificates.Any(x => x.Certificate.SequenceEqual(Certificate) && x.Algorithm.SequenceEqual(Algorithm)))
            {
                throw new ArgumentException("The selected certificate was not offered originally.");
            }

            try
            {
                IEnumerable<IRawPacket> Packets = new HandshakePacket(ArrayFactory).CreateHandshakeResponse(ProtocolVersion, Certificate, Algorithm, Context.OwnStructure, Context.OwnSequence);
                // The MAC base is built with the same per-packet sequence-then-data layout as the
                // offers, before the packets are queued.
                byte[] MacBase = Arrays.Concatenate(Packets.Select(x => Arrays.Concatenate(x.GetPacketPart(KnownPacketParts.Sequence), x.GetData())).ToArray());
                await Context.Processor.AddItemAsync(Packets).ConfigureAwait(false);

                if (Logger.IsInformationLoggingEnabled) Logger.Log(this, LogLevel.Information, "Handshake response sent.", $"{nameof(SendHandshakeResponseAsync)}");

                return MacBase;
            }
            catch (Exception ex)
            {
                ExceptionDispatchInfo Info = GatherExceptions(ex);
                Logger.Log(this, LogLevel.Error, "An error occured during the handshake stage.", Info.SourceException, $"{nameof(SendHandshakeResponseAsync)}");
                Info.Throw();
                throw;
            }
        }

        /// <summary>
        /// Sends a secondary handshake response.
        /// </summary>
        /// <param name="Certificate">The certificate that was selected from the list offered by the communicator previously.</param>
        /// <param name="Algorithm">The algorithm that was selected from the list offered by the communicator previously.</param>
        /// <returns>A MAC base for further verification.</returns>
        public virtual async Task<byte[]> SendSecondaryHandshakeResponseAsync(byte[] Certificate, byte[] Algorithm)
        {
            if (Certificate == null)
            {
                throw new ArgumentNullException(nameof(Certificate));
            }

            if (Algorithm == null)
            {
                throw new ArgumentNullException(nameof(Algorithm));
            }

            // Needs the certificate list recorded by either receive-offer method on this instance.
            if (ReceivedCertificates == null)
            {
                throw new InvalidOperationException("No handshake offer was received with this class. Receive one first.");
            }

            // The pair must match one received entry exactly, by byte contents, in both fields.
            if (!ReceivedCertificates.Any(x => x.Certificate.SequenceEqual(Certificate) && x.Algorithm.SequenceEqual(Algorithm)))
            {
                throw new ArgumentException("The selected certificate was not offered originally.");
            }

            try
            {
                IEnumerable<IRawPacket> Packets = new HandshakePacket(ArrayFactory).CreateSecondaryHandshakeResponse(Certificate, Algorithm, Context.OwnStructure, Context.OwnSequence);
                byte[] MacBase = Arrays.Concatenate(Packets.Select(x => Arrays.Concatenate(x.GetPacketPart(KnownPacketParts.Sequence), x.GetData())).ToArray());
                await Context.Processor.AddItemAsync(Packets).ConfigureAwait(false);

                if (Logger.IsInformationLoggingEnabled) Logger.Log(this, LogLevel.Information, "Secondary handshake response sent.", $"{nameof(SendSecondaryHandshakeResponseAsync)}");

                return MacBase;
            }
            catch (Exception ex)
            {
                ExceptionDispatchInfo Info = GatherExceptions(ex);
                Logger.Log(this, LogLevel.Error, "An error occured during the handshake stage.", Info.SourceException, $"{nameof(SendSecondaryHandshakeResponseAsync)}");
                Info.Throw();
                throw;
            }
        }

        /// <summary>
        /// Receives a handshake response and parses it.
        /// </summary>
        /// <returns>The protocol version and certificate selected by the communicator from the offered options, and a MAC base for further verification.</returns>
        public virtual async Task<(byte[] ProtocolVersion, byte[] Certificate, byte[] Algorithm, byte[] MacBase)> ReceiveHandshakeResponseAsync()
        {
            // Checks the peer's answer against what this instance itself offered, so the offer
            // must have been sent first through SendHandshakeOfferAsync.
            if (PreviouslyOfferedProtocolVersions == null || PreviouslyOfferedCertificates == null)
            {
                throw new InvalidOperationException("No handshake was already sent using this class. First initiate a handshake.");
            }

            try
            {
                IEnumerable<IRawPacket> Packets = await GetPackets().ConfigureAwait(false);

                if (Logger.IsInformationLoggingEnabled) Logger.Log(this, LogLevel.Information, "Handshake response received.", $"{nameof(ReceiveHandshakeResponseAsync)}");

                (bool Response, byte[] ProtocolVersion, byte[] Certificate, byte[] Algorithm) = new HandshakePacket(ArrayFactory).ParseHandshakeResponse(Packets);

                // A false flag means the peer sent a refusal, and the other returned values are
                // not examined in that case.
                if (Response)
                {
                    // A version or pair that was not offered is treated as a protocol violation by
                    // the peer, so this path throws ProtocolException rather than the
                    // ArgumentException used for local choices.
                    if (!PreviouslyOfferedProtocolVersions.Any(x => x.SequenceEqual(ProtocolVersion)))
                    {
                        throw new ProtocolException("The protocol version in the response was not offered originally.");
                    }

                    if (!PreviouslyOfferedCertificates.Any(x => x.Certificate.SequenceEqual(Certificate) && x.Algorithm.SequenceEqual(Algorithm)))
                    {
                        throw new ProtocolException("The certificate and algorithm in the response was not offered originally.");
                    }

                    // The MAC base is built from the received response packets in the same
                    // sequence-then-data layout the sender used.
                    return (ProtocolVersion, Certificate, Algorithm, Arrays.Concatenate(Packets.Select(x => Arrays.Concatenate(x.GetPacketPart(KnownPacketParts.Sequence), x.GetData()).ToArray())));
                }
                else
                {
                    // On refusal, the local outgoing direction is closed and the incoming
                    // direction is awaited within Context.EndingTimeout before the exception is
                    // raised.
                    await Context.Processor.CompleteOutgoingCommunicationAsync().ConfigureAwait(false);
                    await Context.Processor.WaitForIncomingCommunicationCompletitionAsync(Context.EndingTimeout).ConfigureAwait(false);

                    // This exception, like the ProtocolException above, is caught by the catch
                    // block below, logged at error level and rethrown to the caller unchanged.
                    throw new HandshakeRefusedException("The listening side refused the handshake.");
                }
            }
            catch (Exception ex)
            {
                // Every failure inside the try block, including refusals and timeouts from the
                // wind-down, is logged once here before it propagates.
                ExceptionDispatchInfo Info = GatherExceptions(ex);
                Logger.Log(this, LogLevel.Error, "An error occured during the handshake stage.", Info.SourceException, $"{nameof(ReceiveHandshakeResponseAsync)}");
                Info.Throw();
                throw;
            }
        }

        /// <summary>
        /// Receives a secondary handshake response and parses it.
        /// </summary>
        /// <returns>The certificate selected by the communicator from the offered options, and a MAC base for further verification.</returns>
        public virtual async Task<(byte[] Certificate, byte[] Algorithm, byte[] MacBase)> ReceiveSecondaryHandshakeResponseAsync()
        {
            // Requires that this instance recorded certificates through either send-offer method.
            if (PreviouslyOfferedCertificates == null)
            {
                throw new InvalidOperationException("No handshake was already sent using this class. First initiate a handshake.");
            }

            try
            {
                IEnumerable<IRawPacket> Packets = await GetPackets().ConfigureAwait(false);

                if (Logger.IsInformationLoggingEnabled) Logger.Log(this, LogLevel.Information, "Secondary handshake response received.", $"{nameof(ReceiveSecondaryHandshakeResponseAsync)}");

                (bool Response, byte[] Certificate, byte[] Algorithm) = new HandshakePacket(ArrayFactory).ParseSecondaryHandshakeResponse(Packets);

                // True carries the peer's chosen pair, and false marks a refusal.
                if (Response)
                {
                    // The chosen pair must match one offered entry in both fields, compared by
                    // bytes.
                    if (!PreviouslyOfferedCertificates.Any(x => x.Certificate.SequenceEqual(Certificate) && x.Algorithm.SequenceEqual(Algorithm)))
                    {
                        throw new ProtocolException("The certificate and algorithm in the response was not offered originally.");
                    }

                    return (Certificate, Algorithm, Arrays.Concatenate(Packets.Select(x => Arrays.Concatenate(x.GetPacketPart(KnownPacketParts.Sequence), x.GetData())).ToArray()));
                }
                else
                {
                    // Uses the same wind-down as the primary refusal: the outgoing side is
                    // completed, then the incoming side is awaited within Context.EndingTimeout.
                    await Context.Processor.CompleteOutgoingCommunicationAsync().ConfigureAwait(false);
                    await Context.Processor.WaitForIncomingCommunicationCompletitionAsync(Context.EndingTimeout).ConfigureAwait(false);

                    throw new HandshakeRefusedException("The initiating side refused the handshake.");
                }
            }
            catch (Exception ex)
            {
                ExceptionDispatchInfo Info = GatherExceptions(ex);
                Logger.Log(this, LogLevel.Error, "An error occured during the handshake stage.", Info.SourceException, $"{nameof(ReceiveSecondaryHandshakeResponseAsync)}");
                Info.Throw();
                // Never reached, because Info.Throw() does not return; it satisfies the compiler's
                // requirement for a value or throw on every path.
                throw;
            }
        }
    }
}

/*
 * Sends the handshake offers for the initiating side. The primary offer carries protocol versions
 * and certificate/algorithm pairs, and the secondary offer carries only certificate/algorithm
 * pairs. Each method records what it offered in the Handshaker's protected properties, which the
 * receive-response methods later use to check the peer's choice. It then builds packets with
 * HandshakePacket from the context's own structure and sequence, queues them on Context.Processor,
 * and returns a MAC base made from those packets. Failures are logged and rethrown with their
 * original stack.
 */
using Arrays = Almebex.Bcl.Utility.ArrayUtilities;
using System;
using System.Threading.Tasks;
using System.Runtime.ExceptionServices;
using System.Collections.Generic;
using Almebex.Bcl.Logging;
using Almebex.Bcl.Protocol;
using Almebex.Bcl.Protocol.Packets;
using System.Linq;
using Almebex.Bcl.Protocol.Packets.Structure;

namespace Almebex.Bcl.Communication.Handshake
{
    public partial class Handshaker : AbstractHandshakeStage
    {
        /// <summary>
        /// Sends a handshake offer.
        /// </summary>
        /// <param name="OfferedProtocolVersions">A list of protocol versions that are offered to the communicator.</param>
        /// <param name="OfferedCertificates">A list of certificates that are offered to the communicator.</param>
        /// <returns>A MAC base for further verification.</returns>
        public virtual async Task<byte[]> SendHandshakeOfferAsync(IEnumerable<byte[]> OfferedProtocolVersions, IEnumerable<(byte[] Certificate, byte[] Algorithm)> OfferedCertificates)
        {
            // Allows one primary offer per instance: a non-null value in either recorded list
            // means an offer was already sent.
            if (PreviouslyOfferedProtocolVersions != null || PreviouslyOfferedCertificates != null)
            {
                throw new InvalidOperationException("A handshake was already sent using this class.");
            }

            // The offer is recorded before the try block, so once these lines run, a failed send
            // still leaves the instance counted as having offered, and a retry throws
            // InvalidOperationException.
            PreviouslyOfferedProtocolVersions = OfferedProtocolVersions ?? throw new ArgumentNullException(nameof(OfferedProtocolVersions));
            PreviouslyOfferedCertificates = OfferedCertificates ?? throw new ArgumentNullException(nameof(OfferedCertificates));

            try
            {
                IEnumerable<IRawPacket> Packets = new HandshakePacket(ArrayFactory).CreateHandshakeOffer(OfferedProtocolVersions, OfferedCertificates, Context.OwnStructure, Context.OwnSequence);
                // The MAC base takes each packet in order, writes its Sequence part followed by
                // its data, and joins the results. For example, two packets with sequence S1 and
                // data D1, then S2 and D2, give S1 D1 S2 D2. The base is built before the packets
                // are handed to the processor.
                byte[] MacBase = Arrays.Concatenate(Packets.Select(x => Arrays.Concatenate(x.GetPacketPart(KnownPacketParts.Sequence), x.GetData())).ToArray());
                await Context.Processor.AddItemAsync(Packets).ConfigureAwait(false);

                if (Logger.IsInformationLoggingEnabled) Logger.Log(this, LogLevel.Information, "Handshake offer sent.", $"{nameof(SendHandshakeOfferAsync)}");

                return MacBase;
            }
            catch (Exception ex)
            {
                // GatherExceptions turns the caught exception into a dispatch info, and its
                // SourceException is both logged and rethrown by Info.Throw() with the original
                // stack trace.
                ExceptionDispatchInfo Info = GatherExceptions(ex);
                Logger.Log(this, LogLevel.Error, "An error occured during the handshake stage.", Info.SourceException, $"{nameof(SendHandshakeOfferAsync)}");
                Info.Throw();
                // Never reached, because Info.Throw() does not return; it only lets the compiler
                // see that the catch block cannot end without a value.
                throw;
            }
        }

        /// <summary>
        /// Sends a secondary handshake offer in case the base certificate is not considered trustworthy, or account-bound channel bindings are used.
        /// </summary>
        /// <param name="OfferedCertificates">A list of certificates that are offered to the communicator.</param>
        /// <returns>A MAC base for further verification.</returns>
        public virtual async Task<byte[]> SendSecondaryHandshakeOfferAsync(IEnumerable<(byte[] Certificate, byte[] Algorithm)> OfferedCertificates)
        {
            // Only the certificate list is checked, so an instance that already sent a primary
            // offer rejects a secondary one, since the primary offer also records certificates.
            if (PreviouslyOfferedCertificates != null)
            {
                throw new InvalidOperationException("A handshake was already sent using this class.");
            }

            PreviouslyOfferedCertificates = OfferedCertificates ?? throw new ArgumentNullException(nameof(OfferedCertificates));

            try
            {
                IEnumerable<IRawPacket> Packets = new HandshakePacket(ArrayFactory).CreateSecondaryHandshakeOffer(OfferedCertificates, Context.OwnStructure, Context.OwnSequence);
                // Uses the same sequence-then-data layout per packet as the primary offer, joined
                // in packet order.
                byte[] MacBase = Arrays.Concatenate(Packets.Select(x => Arrays.Concatenate(x.GetPacketPart(KnownPacketParts.Sequence), x.GetData()).ToArray()));
                await Context.Processor.AddItemAsync(Packets).ConfigureAwait(false);

                if (Logger.IsInformationLoggingEnabled) Logger.Log(this, LogLevel.Information, "Secondary handshake offer sent.", $"{nameof(SendSecondaryHandshakeOfferAsync)}");

                return MacBase;
            }
            catch (Exception ex)
            {
                ExceptionDispatchInfo Info = GatherExceptions(ex);
                Logger.Log(this, LogLevel.Error, "An error occured during the handshake stage.", Info.SourceException, $"{nameof(SendSecondaryHandshakeOfferAsync)}");
                Info.Throw();
                throw;
            }
        }
    }
}

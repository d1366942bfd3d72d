/*
 * Receives the handshake offers for the listening side. Each method waits for the packets through
 * GetPackets and parses them with HandshakePacket. It then records the offered protocol versions
 * and certificate/algorithm pairs in the protected Received properties, which the send-response
 * methods later check the local choice against. It returns the parsed lists with a MAC base built
 * in the same sequence-then-data layout the sender uses. Failures are logged and rethrown with
 * their original stack.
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
        /// Receives a handshake offer and parses it.
        /// </summary>
        /// <returns>A list of protocol versions and certificates which were offered by the communicator, and a MAC base for further verification.</returns>
        public virtual async Task<(IEnumerable<byte[]> ProtocolVersions, IEnumerable<(byte[] Certificate, byte[] Algorithm)>, byte[] MacBase)> ReceiveHandshakeOfferAsync()
        {
            // Allows one received primary offer per instance; a later call on the same instance
            // throws.
            if (ReceivedProtocolVersions != null || ReceivedCertificates != null)
            {
                throw new InvalidOperationException("A handshake was already received with this class. Use a different instance to receive another handshake.");
            }

            try
            {
                // Waits until the incoming packets for this stage are available; nothing is
                // recorded before they arrive.
                IEnumerable<IRawPacket> Packets = await GetPackets().ConfigureAwait(false);

                if (Logger.IsInformationLoggingEnabled) Logger.Log(this, LogLevel.Information, "Handshake offer received.", $"{nameof(ReceiveHandshakeOfferAsync)}");

                (IEnumerable<byte[]> ProtocolVersions, IEnumerable<(byte[] Certificate, byte[] Algorithm)> Certificates) = new HandshakePacket(ArrayFactory).ParseHandshakeOffer(Packets);

                // The lists are stored only after parsing succeeds, so if ParseHandshakeOffer
                // throws, both properties stay null and the instance is not marked as having
                // received an offer.
                ReceivedProtocolVersions = ProtocolVersions;
                ReceivedCertificates = Certificates;

                // The MAC base holds each received packet's Sequence part followed by its data,
                // joined in arrival order. This matches how the sending side built its own base
                // from the same packets.
                return (ProtocolVersions, Certificates, Arrays.Concatenate(Packets.Select(x => Arrays.Concatenate(x.GetPacketPart(KnownPacketParts.Sequence), x.GetData())).ToArray()));
            }
            catch (Exception ex)
            {
                ExceptionDispatchInfo Info = GatherExceptions(ex);
                Logger.Log(this, LogLevel.Error, "An error occured during the handshake stage.", Info.SourceException, $"{nameof(ReceiveHandshakeOfferAsync)}");
                Info.Throw();
                throw;
            }
        }

        /// <summary>
        /// Receives a secondary handshake offer and parses it.
        /// </summary>
        /// <returns>A list of certificates which were offered by the communicator,  and a MAC base for further verification.</returns>
        public virtual async Task<(IEnumerable<(byte[] Certificate, byte[] Algorithm)>, byte[] MacBase)> ReceiveSecondaryHandshakeOfferAsync()
        {
            // Only the certificate list is checked, so an instance that already received a primary
            // offer rejects a secondary one.
            if (ReceivedCertificates != null)
            {
                throw new InvalidOperationException("A handshake was already received with this class. Use a different instance to receive another handshake.");
            }

            try
            {
                IEnumerable<IRawPacket> Packets = await GetPackets().ConfigureAwait(false);

                if (Logger.IsInformationLoggingEnabled) Logger.Log(this, LogLevel.Information, "Secondary handshake offer received.", $"{nameof(ReceiveSecondaryHandshakeOfferAsync)}");

                IEnumerable<(byte[] Certificate, byte[] Algorithm)> Certificates = new HandshakePacket(ArrayFactory).ParseSecondaryHandshakeOffer(Packets);

                // Recorded only after a successful parse; SendSecondaryHandshakeResponseAsync
                // requires this value before it will answer.
                ReceivedCertificates = Certificates;

                return (Certificates, Arrays.Concatenate(Packets.Select(x => Arrays.Concatenate(x.GetPacketPart(KnownPacketParts.Sequence), x.GetData())).ToArray()));
            }
            catch (Exception ex)
            {
                ExceptionDispatchInfo Info = GatherExceptions(ex);
                Logger.Log(this, LogLevel.Error, "An error occured during the handshake stage.", Info.SourceException, $"{nameof(ReceiveSecondaryHandshakeOfferAsync)}");
                Info.Throw();
                throw;
            }
        }
    }
}

/*
 * Maps key exchange offer, response and confirmation payloads to their packet types without
 * reading their contents. Create methods pass the bytes to CreatePackets with the matching type,
 * and Parse methods join them back with AssembleBinaryData. No sequence values are set here. The
 * confirmation carries the fixed bytes from GetBytes("CONFIRM").
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Almebex.Bcl.Utility.ArrayUtilities;
using static Almebex.Bcl.Utility.EndianSafeBitConverter;
using System.Diagnostics.CodeAnalysis;
using Almebex.Bcl.Protocol.Packets.Structure;
using Almebex.Bcl.Utility.Arrays;

namespace Almebex.Bcl.Protocol.Packets
{
    public class KeyExchangePacket : Packet
    {
        public KeyExchangePacket([NotNull]IArrayFactory ArrayFactory)
            : base(ArrayFactory)
        {
        }

        public virtual IEnumerable<IRawPacket> CreateOffer([NotNull]byte[] Data, [NotNull]IPacketStructure Structure)
        {
            // The throw expression raises ArgumentNullException before CreatePackets runs.
            return CreatePackets(Data ?? throw new ArgumentNullException(nameof(Data)), KnownPacketTypes.KeyExchangeOffer, Structure);
        }

        public virtual IArray ParseOffer([NotNull]IEnumerable<IRawPacket> Packets)
        {
            return AssembleBinaryData(Packets ?? throw new ArgumentNullException(nameof(Packets)), KnownPacketTypes.KeyExchangeOffer);
        }

        public virtual IEnumerable<IRawPacket> CreateResponse([NotNull]byte[] Data, [NotNull]IPacketStructure Structure)
        {
            return CreatePackets(Data ?? throw new ArgumentNullException(nameof(Data)), KnownPacketTypes.KeyExchangeResponse, Structure);
        }

        public virtual IArray ParseResponse([NotNull]IEnumerable<IRawPacket> Packets)
        {
            return AssembleBinaryData(Packets ?? throw new ArgumentNullException(nameof(Packets)), KnownPacketTypes.KeyExchangeResponse);
        }

        public virtual IEnumerable<IRawPacket> CreateConfirmation([NotNull]IPacketStructure Structure)
        {
            return CreatePackets(GetBytes("CONFIRM"), KnownPacketTypes.KeyExchangeConfirmation, Structure);
        }

        /// <summary>
        /// Returns whether the assembled confirmation payload compares equal to the bytes
        /// CreateConfirmation sends; a null Packets throws before assembly.
        /// </summary>
        public virtual bool ParseConfirmation([NotNull]IEnumerable<IRawPacket> Packets)
        {
            return GetBytes("CONFIRM").Compare<byte>(AssembleBinaryData(Packets ?? throw new ArgumentNullException(nameof(Packets)), KnownPacketTypes.KeyExchangeConfirmation).ToArray());
        }
    }
}

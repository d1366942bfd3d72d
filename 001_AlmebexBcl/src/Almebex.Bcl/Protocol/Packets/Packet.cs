using System;
using System.Collections.Generic;
using System.Linq;
using Almebex.Bcl.Logging;
using Almebex.Bcl.Protocol.Packets.Structure;
using Almebex.Bcl.Utility;
using Almebex.Bcl.Utility.Arrays;

namespace Almebex.Bcl.Protocol.Packets
{
    /// <summary>
    /// Base class for creating and parsing packets.
    /// </summary>
    public class Packet
    {
        /// <summary>
        /// Gets the array factory used in this object.
        /// </summary>
        protected IArrayFactory ArrayFactory { get; }

        /// <summary>
        /// Initializes a new collecion of packets.
        /// </summary>
        /// <param name="ArrayFactory">The array factory to use.</param>
        public Packet(IArrayFactory ArrayFactory)
        {
            // Every packet created or assembled here depends on this factory, so it is required up
            // front.
            this.ArrayFactory = ArrayFactory ?? throw new ArgumentNullException(nameof(ArrayFactory));
        }

        /// <summary>
        /// Creates packets
        /// </summary>
        /// <param name="Data">The data to store in the packets.</param>
        /// <param name="Type">The type of these packets.</param>
        /// <param name="Structure">The packet structure to use.</param>
        /// <returns>The packets.</returns>
        public virtual List<IRawPacket> CreatePackets(byte[] Data, IReadOnlyList<byte> Type, IPacketStructure Structure)
        {
            if (Data == null)
                throw new ArgumentNullException(nameof(Data));
            if (Type == null)
                throw new ArgumentNullException(nameof(Type));
            if (Structure == null)
                throw new ArgumentNullException(nameof(Structure));

            // The data is split into payload-sized chunks. Empty Data gives no chunks, so an empty
            // list of packets is returned.
            var data = SegmentPacketData((NonPooledArray)Data, Structure);
            List<IRawPacket> packets = new List<IRawPacket>();

            for(int i = 0; i < data.Count; i++)
            {
                // Every chunk except the last is marked continued. The last is marked single,
                // which is how AssembleBinaryData finds the end of the message.
                packets.Add(CreatePacket(data[i], 
                    i == (data.Count - 1) ? 
                    PacketTypeHelper.CreateSingleFrom(Type) : 
                    PacketTypeHelper.CreateContinuedFrom(Type), 
                    Structure));
            }
            return packets;
        }

        /// <summary>
        /// Creates a packet with the given parameters.
        /// </summary>
        /// <param name="Data">The payload to store in the packet.</param>
        /// <param name="Type">The type of packet to create.</param>
        /// <param name="Structure">The packet structure to use.</param>
        /// <returns>The packet that just got created.</returns>
        protected virtual IRawPacket CreatePacket(IArray Data, IArray Type, IPacketStructure Structure)
        {
            if (Data == null)
                throw new ArgumentNullException(nameof(Data));
            if (Structure == null)
                throw new ArgumentNullException(nameof(Structure));

            // Segmented data always fits here, but a direct caller of CreatePacket can pass an
            // oversized payload, so the size is checked again.
            if(Data.Count > Structure.GetSizeOfPart(KnownPacketParts.Payload))
            {
                Logger.Log(this, LogLevel.Error, "The data is provided for the packet is longer than the maximum allowed.", "CreatePacket");
                throw new ArgumentException("The data is longer than the maximum allowed.", nameof(Data));
            }

            return RawPacket.CreateWithPayload(Structure, Data, Type, ArrayFactory);
        }

        /// <summary>
        /// Segments the data in the given array into lists that fit the packet structure.
        /// </summary>
        /// <param name="Data">The data to segment.</param>
        /// <param name="Structure">The packet structure to use.</param>
        /// <returns>The segmented data segments.</returns>
        protected virtual IList<IArray> SegmentPacketData(IArray Data, IPacketStructure Structure)
        {
            if (Data == null)
                throw new ArgumentNullException(nameof(Data));
            if (Structure == null)
                throw new ArgumentNullException(nameof(Structure));

            var result = new List<IArray>();

            int dataLeft = Data.Count;
            int start = 0;

            // This is the largest chunk size. For example, with a payload size of 100, 250 bytes
            // become chunks of 100, 100 and 50.
            int packetSize = Structure.GetSizeOfPart(KnownPacketParts.Payload);

            while(dataLeft > 0)
            {
                // The final chunk takes whatever remains, so only that chunk can be shorter than
                // packetSize.
                if(dataLeft <= packetSize)
                {
                    result.Add(ArrayUtilities.Copy(Data, start, dataLeft, ArrayFactory));
                    dataLeft = 0;
                }
                else
                {
                    result.Add(ArrayUtilities.Copy(Data, start, packetSize, ArrayFactory));
                    dataLeft -= packetSize;
                    start = start + packetSize;
                }
            }

            return result;
        }

        /// <summary>
        /// Assembles a data array from the given packets.
        /// The order in the provided collection has to be the original one.
        /// </summary>
        /// <param name="Packets">The packets to join together.</param>
        /// <param name="Type">The expected packet type.</param>
        /// <returns>The full data array.</returns>
        public virtual IArray AssembleBinaryData(IEnumerable<IRawPacket> Packets, IReadOnlyList<byte> Type)
        {
            if (Packets == null)
                throw new ArgumentNullException(nameof(Packets));

            var data = new List<IUnControlledArray>();

            // Starting as true makes an empty collection fail the end check below, because a
            // message needs at least one single packet.
            bool isContinued = true;

            foreach(IRawPacket packet in Packets)
            {
                // A packet after the single (final) one is rejected, so a collection cannot hold
                // two messages.
                if (!isContinued)
                {
                    Logger.Log(this, LogLevel.Error, "The provided collections of packets ended before the last one.", nameof(AssembleBinaryData));
                    throw new ArgumentException("The provided collections of packets ended before the last one.", nameof(Packets));
                }
                // Every packet must carry the expected type, so packets from a different message
                // cannot be mixed in.
                if (!packet.IsOfPacketType(Type))
                {
                    Logger.Log(this, LogLevel.Error, "Type of a packet in the collection does not match the packet type of this packet. (Supposed: " + Type.ToString() + ")", nameof(AssembleBinaryData));
                    throw new ArgumentException("Type of a packet in the collection does not match the packet type of this packet.", nameof(Packets));
                }

                data.Add(packet.GetPacketPart(KnownPacketParts.Payload));
                isContinued = packet.IsContinued();
            }
            // If the last packet was still marked continued, the message is incomplete.
            if(isContinued)
            {
                Logger.Log(this, LogLevel.Error, "The provided collection of packets didn't end.", nameof(AssembleBinaryData));
                throw new ArgumentException("The provided collection of packets didn't end.", nameof(Packets));
            }

            // Payloads are joined in enumeration order, so the caller must supply the packets in
            // the order they were created.
            return ArrayUtilities.Concatenate(ArrayFactory, data);
        }
    }
}

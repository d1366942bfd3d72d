/*
 * Builds and reads element-description, data, goodbye and keep-alive packets on top of Packet.
 * Multi-packet messages go through CreatePackets, which splits the bytes by the structure's
 * payload size and marks every segment but the last as continued. Their Parse methods rebuild them
 * with AssembleBinaryData, which throws on a wrong type or an unterminated run. Data and
 * keep-alive packets are built singly with CreatePacket, so their payload must fit one packet.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Almebex.Bcl.Protocol.Packets.Structure;
using Almebex.Bcl.Protocol.Transfer;
using Almebex.Bcl.Utility;
using Almebex.Bcl.Utility.Arrays;

namespace Almebex.Bcl.Protocol.Packets
{
    public class MiscellaneousPackets : Packet
    {
        public MiscellaneousPackets(IArrayFactory ArrayFactory) : base(ArrayFactory) { }

        public virtual IEnumerable<IRawPacket> CreateElementDescription(ITransferElement Element, IPacketStructure Structure)
        {
            return CreateElementDescription(Element.ID, Structure);
        }

        public virtual IEnumerable<IRawPacket> CreateElementDescription(ulong ID, IPacketStructure Structure)
        {
            return CreatePackets(EndianSafeBitConverter.GetBytes(ID), KnownPacketTypes.ElementDescription, Structure);
        }

        public virtual ulong ParseElementDescription(IEnumerable<IRawPacket> Packets)
        {
            using (IArray data = AssembleBinaryData(Packets, KnownPacketTypes.ElementDescription))
            {
                // The ID is read from the start of the reassembled payload, and the array is
                // disposed when the using block ends.
                return EndianSafeBitConverter.GetULong(data.GetUnderlyingArray());
            }
        }

        public virtual IRawPacket CreateDataPacket(IArray Data, bool IsContinued, IPacketStructure Structure)
        {
            // The continued type adds 128 to the first byte, so Data's type 28 becomes 156;
            // otherwise it stays 28.
            return CreatePacket(Data, IsContinued ? 
                PacketTypeHelper.CreateContinuedFrom(KnownPacketTypes.Data) :
                PacketTypeHelper.CreateSingleFrom(KnownPacketTypes.Data), Structure);
        }

        public virtual IUnControlledArray ParseDataPacket(IRawPacket Packet)
        {
            if (!Packet.IsOfPacketType(KnownPacketTypes.Data))
                throw new ArgumentException("Packet was not a data packet.");
            return Packet.GetPacketPart(KnownPacketParts.Payload);
        }

        public virtual IEnumerable<IRawPacket> CreateGoodbyePacket(IPacketStructure Structure)
        {
            byte[] bytes = EndianSafeBitConverter.GetBytes("GOODBYE");
            // The payload is a ushort length prefix followed by the text bytes, so the parser
            // knows how many bytes to decode.
            byte[] lengthBytes = EndianSafeBitConverter.GetBytes((ushort)bytes.Length);
            byte[] data = new byte[lengthBytes.Length + bytes.Length];
            int pos = 0;
            Buffer.BlockCopy(lengthBytes, 0, data, pos, lengthBytes.Length);
            pos += lengthBytes.Length;
            Buffer.BlockCopy(bytes, 0, data, pos, bytes.Length);
            return CreatePackets(data, KnownPacketTypes.Goodbye, Structure);
        }

        public virtual bool ParseGoodbye(IEnumerable<IRawPacket> Packets)
        {
            using (IArray data = AssembleBinaryData(Packets, KnownPacketTypes.Goodbye))
            {
                int pos = 0;
                // GetUShort advances pos past the prefix through the ref, so the text is read
                // right after it.
                ushort length = EndianSafeBitConverter.GetUShort(data.GetUnderlyingArray(), ref pos);
                return EndianSafeBitConverter.GetString(data.GetUnderlyingArray(), pos, length) == "GOODBYE";
            }
        }

        public virtual IRawPacket CreateKeepAlivePacket(IPacketStructure Structure)
        {
            // 32 random bytes go out as one non-continued packet, so the payload size must be at
            // least 32.
            byte[] data = new byte[32];
            Random random = new Random();
            random.NextBytes(data);
            return CreatePacket((NonPooledArray)data, PacketTypeHelper.CreateSingleFrom(KnownPacketTypes.KeepAlive), Structure);
        }
    }
}

/*
 * Builds packet layouts as IPacketStructure objects from three configured sizes. Each layout is a
 * dictionary from KnownPacketParts names to PartStructure entries. A leaf entry takes a number, a
 * byte size and a flag; a composite entry names the parts it is made of. The two public builders
 * differ in whether the data after the Mac is the encrypted blob or the plain Type and Payload
 * parts. Passing a MacSize of zero or less drops the Mac and MacBase entries entirely. The
 * certificate-exchange layout is the plain layout without a MAC.
 */
using System;
using System.Collections.Generic;

using Almebex.Bcl.Protocol.Packets.Structure;
using Almebex.Bcl.Security.Utility;

namespace Almebex.Bcl.Utility
{
    public class DefaultValueFactory
    {
        protected int MaxPacketSize { get; }
        protected int MaxPayloadSize { get; }
        protected int TypeSize { get; }

        /// <summary>
        /// Defaults: the maximum packet size comes from EndianSafeBitConverter.GetUShortMaxValue,
        /// the payload limit is 60000 and the type field is 1 byte.
        /// </summary>
        public DefaultValueFactory() : this(EndianSafeBitConverter.GetUShortMaxValue(), 60000, 1)
        {
        }

        public DefaultValueFactory(int MaxPacketSize, int MaxPayloadSize, int TypeSize)
        {
            // Each size must be at least 1. Otherwise the constructor throws ArgumentException
            // before storing anything.
            if (MaxPacketSize < 1)
            {
                throw new ArgumentException("Sizes have to be positive.", "MaxPacketSize");
            }
            if (MaxPayloadSize < 1)
            {
                throw new ArgumentException("Sizes have to be positive.", "MaxPayloadSize");
            }
            if (TypeSize < 1)
            {
                throw new ArgumentException("Sizes have to be positive.", "TypeSize");
            }

            this.MaxPacketSize = MaxPacketSize;
            this.MaxPayloadSize = MaxPayloadSize;
            this.TypeSize = TypeSize;
        }

        public IPacketStructure CreateDefaultEncryptedStructure(int MacSize)
        {
            if (MacSize > 0)
            {
                Dictionary<string, IPartStructure> Structures = new Dictionary<string, IPartStructure>();
                // Sequence has no numbered position (-1) and is sized to one ulong. It never
                // appears in Full, only in MacBase, so it feeds the MAC input without being one of
                // the listed frame parts.
                Structures.Add(KnownPacketParts.Sequence, new PartStructure(-1, EndianSafeBitConverter.GetULongLength(), false));
                // Numbered positions 1 to 3 go to Mac, Type and Payload. The true flag is set only
                // on the Payload and EncryptedData entries.
                Structures.Add(KnownPacketParts.Mac, new PartStructure(1, MacSize, false));
                Structures.Add(KnownPacketParts.Type, new PartStructure(2, TypeSize, false));
                Structures.Add(KnownPacketParts.Payload, new PartStructure(3, MaxPayloadSize, true));
                // EncryptedData gets the packet size minus the MAC. For example, a MaxPacketSize
                // of 65535 and a MacSize of 32 leave 65503 bytes.
                Structures.Add(KnownPacketParts.EncryptedData, new PartStructure(-1, MaxPacketSize - MacSize, true));
                // Here the MAC input is the sequence plus the encrypted bytes, and Type and
                // Payload are grouped only as PlainData.
                Structures.Add(KnownPacketParts.MacBase, new PartStructure(-1, new string[] { KnownPacketParts.Sequence, KnownPacketParts.EncryptedData }));
                Structures.Add(KnownPacketParts.PlainData, new PartStructure(-1, new string[] { KnownPacketParts.Type, KnownPacketParts.Payload }));
                Structures.Add(KnownPacketParts.Full, new PartStructure(-1, new string[] { KnownPacketParts.Mac, KnownPacketParts.EncryptedData }));
                return new PacketStructure(Structures);
            }
            else
            {
                // Without a MAC, Type and Payload move down to positions 1 and 2, EncryptedData
                // can use the whole MaxPacketSize, and Full is the encrypted blob alone.
                Dictionary<string, IPartStructure> Structures = new Dictionary<string, IPartStructure>();
                Structures.Add(KnownPacketParts.Sequence, new PartStructure(-1, EndianSafeBitConverter.GetULongLength(), false));
                Structures.Add(KnownPacketParts.Type, new PartStructure(1, TypeSize, false));
                Structures.Add(KnownPacketParts.Payload, new PartStructure(2, MaxPayloadSize, true));
                Structures.Add(KnownPacketParts.EncryptedData, new PartStructure(-1, MaxPacketSize, true));
                Structures.Add(KnownPacketParts.PlainData, new PartStructure(-1, new string[] { KnownPacketParts.Type, KnownPacketParts.Payload }));
                Structures.Add(KnownPacketParts.Full, new PartStructure(-1, new string[] { KnownPacketParts.EncryptedData }));
                return new PacketStructure(Structures);
            }
        }

        public IPacketStructure CreateDefaultStructure(int MacSize)
        {
            if (MacSize > 0)
            {
                Dictionary<string, IPartStructure> Structures = new Dictionary<string, IPartStructure>();
                Structures.Add(KnownPacketParts.Sequence, new PartStructure(-1, EndianSafeBitConverter.GetULongLength(), false));
                Structures.Add(KnownPacketParts.Mac, new PartStructure(1, MacSize, false));
                Structures.Add(KnownPacketParts.Type, new PartStructure(2, TypeSize, false));
                Structures.Add(KnownPacketParts.Payload, new PartStructure(3, MaxPayloadSize, true));
                // In the unencrypted layout the MAC input covers Sequence, Type and Payload
                // directly, and Full is Mac followed by Type and Payload.
                Structures.Add(KnownPacketParts.MacBase, new PartStructure(-1, new string[] { KnownPacketParts.Sequence, KnownPacketParts.Type, KnownPacketParts.Payload }));
                Structures.Add(KnownPacketParts.PlainData, new PartStructure(-1, new string[] { KnownPacketParts.Type, KnownPacketParts.Payload }));
                Structures.Add(KnownPacketParts.Full, new PartStructure(-1, new string[] { KnownPacketParts.Mac, KnownPacketParts.Type, KnownPacketParts.Payload }));
                return new PacketStructure(Structures);
            }
            else
            {
                // Without a MAC, Full and PlainData name the same two parts, and MacBase is
                // absent.
                Dictionary<string, IPartStructure> Structures = new Dictionary<string, IPartStructure>();
                Structures.Add(KnownPacketParts.Sequence, new PartStructure(-1, EndianSafeBitConverter.GetULongLength(), false));
                Structures.Add(KnownPacketParts.Type, new PartStructure(1, TypeSize, false));
                Structures.Add(KnownPacketParts.Payload, new PartStructure(2, MaxPayloadSize, true));
                Structures.Add(KnownPacketParts.PlainData, new PartStructure(-1, new string[] { KnownPacketParts.Type, KnownPacketParts.Payload }));
                Structures.Add(KnownPacketParts.Full, new PartStructure(-1, new string[] { KnownPacketParts.Type, KnownPacketParts.Payload }));
                return new PacketStructure(Structures);
            }
        }

        public IPacketStructure CreateDefaultCertificateExchangeStructure()
        {
            // Uses the unencrypted layout with MacSize 0, so it has no Mac or MacBase entries.
            return CreateDefaultStructure(0);
        }
    }
}

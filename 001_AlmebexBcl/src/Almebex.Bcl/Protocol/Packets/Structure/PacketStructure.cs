/*
 * Exposes the caller's part map read-only by wrapping rather than copying it, so later changes to
 * that dictionary still show; GetSizeOfPart throws KeyNotFoundException for unknown keys.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Almebex.Bcl.Protocol.Packets.Structure
{
    public class PacketStructure : IPacketStructure
    {
        public virtual IReadOnlyDictionary<string, IPartStructure> PacketParts { get; }

        public PacketStructure(IDictionary<string, IPartStructure> PacketParts)
        {
            this.PacketParts = new ReadOnlyDictionary<string, IPartStructure>(PacketParts);
        }

        public virtual int GetSizeOfPart(string Part)
        {
            return this.PacketParts[Part].Size;
        }
    }
}

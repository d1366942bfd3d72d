/*
 * Describes one packet part, either as a leaf with a byte size that may be variable or as a
 * composite naming its sub-parts in order. RawPacket.SetPacketPart splits data across the
 * sub-parts in list order and allows a variable size only on the last one. Composites get size 0
 * and are never variable.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Almebex.Bcl.Protocol.Packets.Structure
{
    public class PartStructure : IPartStructure
    {
        public virtual int Order { get; }
        public virtual int Size { get; }
        public virtual bool IsSizeVariable { get; }
        public virtual IReadOnlyList<string> SubParts { get; }
        public virtual bool IsMadeOfSubParts { get; }

        public PartStructure(int Order, int Size, bool IsSizeVariable) : this(Order, Size, IsSizeVariable, new List<string>(), false)
        {

        }

        public PartStructure(int Order, IEnumerable<string> SubParts) : this(Order, 0, false, SubParts, true)
        {

        }

        protected PartStructure(int Order, int Size, bool IsSizeVariable, IEnumerable<string> SubParts, bool IsMadeOfSubParts)
        {
            this.Order = Order;
            this.Size = Size;
            this.IsSizeVariable = IsSizeVariable;
            this.SubParts = new ReadOnlyCollection<string>(SubParts.ToList());
            this.IsMadeOfSubParts = IsMadeOfSubParts;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Almebex.Bcl.Protocol.Packets.Structure;
using Almebex.Bcl.Utility;
using Almebex.Bcl.Utility.Arrays;

namespace Almebex.Bcl.Protocol.Packets
{
    /// <summary>
    /// Represents a discrete low level packet.
    /// </summary>
    public class RawPacket : IRawPacket
    {
        /// <summary>
        /// Creates a packet from packet data that contains all parts of the packet.
        /// </summary>
        /// <param name="Structure">The structure of the packet.</param>
        /// <param name="Data">The packet data.</param>
        /// <param name="SequenceNumber">The sequence number.</param>
        /// <param name="ArrayFactory">An IArrayFactory to create new arrays.</param>
        /// <returns>A packet with the packet data.</returns>
        public static RawPacket CreateFromExistingPacketData(IPacketStructure Structure,
            IArray Data,
            IArray SequenceNumber,
            IArrayFactory ArrayFactory)
        {
            // Data is stored under Full, which SetPacketPart splits into sub-parts according to
            // the structure.
            return new RawPacket(Structure, Data, false, SequenceNumber, false, ArrayFactory);
        }

        /// <summary>
        /// Creates a packet from packet data that contains neither type nor sequence information.
        /// </summary>
        /// <param name="Structure">The structure of the packet.</param>
        /// <param name="Payload">The data that the packet is to contain.</param>
        /// <param name="Type">The type of the packet.</param>
        /// <param name="ArrayFactory">An IArrayFactory to create new arrays.</param>
        /// <returns>A packet containing the given payload.</returns>
        public static RawPacket CreateWithPayload(IPacketStructure Structure,
            IArray Payload,
            IArray Type,
            IArrayFactory ArrayFactory)
        {
            // Only Type and Payload are set. No Sequence part is stored.
            return new RawPacket(Structure, Payload, true, Type, true, ArrayFactory);
        }
        public IPacketStructure Structure { get; }

        protected IArrayFactory ArrayFactory { get; }
        /// <summary>
        /// Holds leaf parts, plus composite parts cached by GetPacketPart. Composite data passed to
        /// SetPacketPart is split and never stored as a whole.
        /// </summary>
        protected IDictionary<string, IArray> Parts { get; }

        /// <summary>
        /// Initializes a new packet with the given packet structure.
        /// </summary>
        protected RawPacket(IPacketStructure Structure, IArrayFactory ArrayFactory)
        {
            if (ArrayFactory == null)
            {
                throw new ArgumentNullException(nameof(ArrayFactory));
            }

            if (Structure == null)
            {
                throw new ArgumentNullException(nameof(Structure));
            }

            this.ArrayFactory = ArrayFactory;
            this.Structure = Structure;
            this.Parts = new Dictionary<string, IArray>();
        }
        /// <summary>
        /// Initializes a new packet with the given byte array, which has to contain the full packet data.
        /// </summary>
        /// <param name="Structure">The structure of the packet.</param>
        /// <param name="DataOrPayload">The data that comprises the packet.</param>
        /// <param name="IsDataPayload">True if <see cref="DataOrPayload"/> is a payload, false otherwise.</param>
        /// <param name="SequenceOrType">The sequence number or type of the packet.</param>
        /// <param name="IsSequenceType">True if <see cref="SequenceOrType"/> is type, false otherwise.</param>
        /// <param name="ArrayFactory">An IArrayFactory to create new arrays.</param>
        protected RawPacket(IPacketStructure Structure,
            IArray DataOrPayload,
            bool IsDataPayload,
            IArray SequenceOrType,
            bool IsSequenceType,
            IArrayFactory ArrayFactory) : this(Structure, ArrayFactory)
        {
            if (DataOrPayload == null)
            {
                throw new ArgumentNullException(nameof(DataOrPayload));
            }

            if (SequenceOrType == null)
            {
                throw new ArgumentNullException(nameof(SequenceOrType));
            }

            // The part set later replaces and disposes an earlier value under the same key. If
            // Full's sub-parts include Type or Sequence, the values cut from the data win over
            // SequenceOrType.
            this.SetPacketPart(IsSequenceType ? KnownPacketParts.Type : KnownPacketParts.Sequence, SequenceOrType);
            this.SetPacketPart(IsDataPayload ? KnownPacketParts.Payload : KnownPacketParts.Full, DataOrPayload);
        }

        /// <summary>
        /// Initializes a new packet with the given byte array, which has to contain the packet's payload.
        /// </summary>
        /// <param name="Structure">The structure of the packet.</param>
        /// <param name="Type">The type of the packet.</param>
        /// <param name="Payload">The packet's payload.</param>
        /// <param name="SequenceNumber">The packet's sequence number.</param>
        /// <param name="ArrayFactory">An IArrayFactory to create new arrays.</param>
        public RawPacket(IPacketStructure Structure,
            IArray Type,
            IArray Payload,
            IArray SequenceNumber,
            IArrayFactory ArrayFactory) : this(Structure, ArrayFactory)
        {
            if (Type == null)
            {
                throw new ArgumentNullException(nameof(Type));
            }

            if (Payload == null)
            {
                throw new ArgumentNullException(nameof(Payload));
            }

            if (SequenceNumber == null)
            {
                throw new ArgumentNullException(nameof(SequenceNumber));
            }

            this.SetPacketPart(KnownPacketParts.Type, Type);
            this.SetPacketPart(KnownPacketParts.Sequence, SequenceNumber);
            this.SetPacketPart(KnownPacketParts.Payload, Payload);
        }

        /// <summary>
        /// Sets the specified packet part the the provided part.
        /// </summary>
        /// <param name="PartKey">The key of the packet part that is to be set.</param>
        /// <param name="Data">The packet data that is to be set.</param>
        public void SetPacketPart(string PartKey, IArray Data)
        {
            if (Data == null)
            {
                throw new ArgumentNullException(nameof(Data));
            }

            var Part = this.Structure.PacketParts[PartKey];
            // A composite is cut into its sub-parts in order. Fixed-size sub-parts take their
            // size, and only the last may be variable, taking the remainder. Example: sizes 1 and
            // 4 plus a variable last part on 20 bytes give 1, 4 and 15 bytes.
            if (Part.IsMadeOfSubParts)
            {
                var SubParts = new Dictionary<string, IArray>();
                int Place = 0;
                for (int i = 0; i < Part.SubParts.Count; i++)
                {
                    var SubPart = this.Structure.PacketParts[Part.SubParts[i]];
                    if (!SubPart.IsSizeVariable)
                    {
                        SubParts.Add(Part.SubParts[i], Data.Copy(Place, SubPart.Size, ArrayFactory));
                        Place += SubPart.Size;
                    }
                    else if (i == (Part.SubParts.Count - 1))
                    {
                        SubParts.Add(Part.SubParts[i], Data.Copy(Place, Data.Count - Place, ArrayFactory));
                    }
                    else
                    {
                        // A variable sub-part before the end has no length that could be derived.
                        // Nothing has been stored yet when this throws.
                        throw new ArgumentException("The part contained variable length subparts that were not the last, or padding.");
                    }
                }
                // Recursion handles nested composites, since each sub-part may itself be made of
                // sub-parts.
                foreach (var KeyValuePair in SubParts)
                {
                    this.SetPacketPart(KeyValuePair.Key, KeyValuePair.Value);
                }

                // SetPacketPart takes ownership of Data: it is either stored or disposed here. The
                // caller must not use it afterwards.
                Data.Dispose();
            }
            else
            {
                if (this.Parts.ContainsKey(PartKey))
                {
                    // Replacing a leaf disposes the old array, so arrays passed in earlier must
                    // not be kept in use.
                    this.Parts[PartKey].Dispose();
                }
                this.Parts[PartKey] = Data;
            }
        }

        /// <summary>
        /// Gets an immutable reference to the specified packet part's underlying data.
        /// </summary>
        /// <param name="PartKey">The packet part whose data is desired.</param>
        /// <returns>The requested data.</returns>
        public IUnControlledArray GetPacketPart(string PartKey)
        {
            // Returns stored data without copying. For a composite with several sub-parts, this
            // rebuilds the cached concatenation and disposes the one returned by the previous
            // call.
            return this.GetPacketPart(PartKey, false).AsUnControlled();
        }
        /// <summary>
        /// Gets an independent copy to the packets full data.
        /// </summary>
        /// <returns>The packet's full data.</returns>
        public virtual IArray GetData()
        {
            // The copy is independent of the packet, and the caller is responsible for disposing
            // it.
            return this.GetPacketPart(KnownPacketParts.Full, true);
        }

        protected virtual IArray GetPacketPart(string PartKey, bool DoReturnIndependent)
        {
            try
            {
                var Part = this.Structure.PacketParts[PartKey];
                IArray Return;
                if (Part.IsMadeOfSubParts)
                {
                    // A single sub-part is returned as is, with no concatenation.
                    if (Part.SubParts.Count == 1)
                    {
                        Return = DoReturnIndependent ? this.Parts[Part.SubParts[0]].Copy(this.ArrayFactory) : this.Parts[Part.SubParts[0]];
                    }
                    else
                    {
                        var SubParts = new IArray[Part.SubParts.Count];
                        for (int i = 0; i < Part.SubParts.Count; i++)
                        {
                            SubParts[i] = this.Parts[Part.SubParts[i]];
                        }
                        if (DoReturnIndependent)
                        {
                            Return = ArrayUtilities.Concatenate(this.ArrayFactory, SubParts);
                        }
                        else
                        {
                            // The cache is rebuilt on every request, so it always reflects the
                            // current sub-parts. It is kept in Parts so that Dispose frees it.
                            if (this.Parts.ContainsKey(PartKey))
                            {
                                this.Parts[PartKey].Dispose();
                            }
                            this.Parts[PartKey] = ArrayUtilities.Concatenate(this.ArrayFactory, SubParts);
                            Return = this.Parts[PartKey];
                        }
                    }
                }
                else
                {
                    Return = DoReturnIndependent ? this.Parts[PartKey].Copy(this.ArrayFactory) : this.Parts[PartKey];
                }
                return Return;
            }
            catch (KeyNotFoundException e)
            {
                // A missing sub-part of a composite also ends up here. The part name is logged and
                // rethrown, with the original exception kept as the inner one.
                Logging.Logger.Log(this,
                    Logging.LogLevel.Error,
                    "The requested part (" + PartKey + ") was not found in the packet.",
                    nameof(GetPacketPart));
                throw new KeyNotFoundException("The requested part (" + PartKey + ") was not found in the packet.", e);
            }
        }

        public virtual bool IsOfPacketType(IReadOnlyList<byte> Type)
        {
            // A packet without a Type part never matches. Continued and single forms of the same
            // type count as equal through AreEqual.
            return this.Parts.ContainsKey(KnownPacketParts.Type) ? this.Parts[KnownPacketParts.Type].AreEqual(Type) : false;
        }

        public virtual bool IsContinued()
        {
            return this.Parts.ContainsKey(KnownPacketParts.Type) ? this.Parts[KnownPacketParts.Type].IsContinued() : false;
        }

        /// <summary>
        /// Disposes leaves and cached composites alike. Clearing the dictionary makes a second
        /// Dispose do nothing.
        /// </summary>
        public void Dispose()
        {
            foreach (var Part in this.Parts)
            {
                Part.Value.Dispose();
            }
            this.Parts.Clear();
        }
    }
}

using System;
using System.Collections.Generic;
using Almebex.Bcl.Protocol.Packets.Structure;
using Almebex.Bcl.Protocol.Transfer;
using Almebex.Bcl.Utility;
using Almebex.Bcl.Utility.Arrays;

namespace Almebex.Bcl.Protocol.Packets
{
    /// <summary>
    /// PacketType for creating and parsing transfer description packets.
    /// </summary>
    public class TransferDescriptionPacket : Packet
    {
        public TransferDescriptionPacket(IArrayFactory ArrayFactory) : base(ArrayFactory)
        {

        }

        /// <summary>
        /// Creates a TransferDescription request, with the given transfer name, according to the specified PacketStructure.
        /// </summary>
        /// <param name="TransferName">The name of the requested transfer.</param>
        /// <param name="Structure">The structure of the packet.</param>
        /// <returns>An enumerable containing the packets that make up the request.</returns>
        public virtual IEnumerable<IRawPacket> CreateRequest(string TransferName, IPacketStructure Structure)
        {
            if (TransferName == null)
            {
                throw new ArgumentNullException(nameof(TransferName));
            }

            return this.CreateRequest(EndianSafeBitConverter.GetBytes(TransferName), Structure);
        }

        /// <summary>
        /// Creates a TransferDescription request, with the given transfer name, according to the specified PacketStructure.
        /// </summary>
        /// <param name="TransferName">The name of the requested transfer.</param>
        /// <param name="Structure">The structure of the packet.</param>
        /// <returns>An enumerable containing the packets that make up the request.</returns>
        public virtual IEnumerable<IRawPacket> CreateRequest(byte[] TransferName, IPacketStructure Structure)
        {
            if (TransferName == null)
            {
                throw new ArgumentNullException(nameof(TransferName));
            }

            // Layout: a 2-byte name length followed by the name bytes. A 5-byte name gives 7 bytes
            // of content. The length counts bytes, not characters.
            var Content = new List<byte>();
            try
            {
                // The checked cast turns a name over 65535 bytes into an ArgumentException instead
                // of a wrapped length prefix.
                Content.AddRange(EndianSafeBitConverter.GetBytes(checked((ushort)TransferName.Length)));
            }
            catch (OverflowException e)
            {
                throw new ArgumentException("The length of the transfer name was too long.", nameof(TransferName), e);
            }
            Content.AddRange(TransferName);

            return this.CreatePackets(Content.ToArray(),
                KnownPacketTypes.TransferDescriptionRequest,
                Structure);
        }

        /// <summary>
        /// Parses a TransferDescription request.
        /// </summary>
        /// <param name="Packets">The packets that make up the request.</param>
        /// <returns>The transfer name</returns>
        public virtual string ParseRequest(IEnumerable<IRawPacket> Packets)
        {
            if (Packets == null)
            {
                throw new ArgumentNullException(nameof(Packets));
            }

            // Reads the length prefix and then exactly that many bytes. Anything after the name is
            // ignored. Data is disposed when the method returns, after the string has been built.
            using var Data = this.AssembleBinaryData(Packets, KnownPacketTypes.TransferDescriptionRequest);
            int Place = 0;
            ushort Length = EndianSafeBitConverter.GetUShort(Data.GetUnderlyingArray(), ref Place);
            return EndianSafeBitConverter.GetString(Data.GetUnderlyingArray(), Place, Length);
        }

        /// <summary>
        /// Checks whether the packets specified contain a TransferDescription request.
        /// </summary>
        /// <param name="Packets">The packets whose type is to be checked.</param>
        /// <returns>True if the packets are of the expected type, false otherwise.</returns>
        public virtual bool IsRequest(IEnumerable<IRawPacket> Packets)
        {
            if (Packets == null)
            {
                throw new ArgumentNullException(nameof(Packets));
            }

            // An empty sequence passes, since no packet fails the check. Both the continued and
            // the single form of the type are accepted.
            foreach (var Packet in Packets)
            {
                if (!Packet.IsOfPacketType(KnownPacketTypes.TransferDescriptionRequest))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Creates a TransferDescription packet from the given parameters, according to the PacketStructure.
        /// </summary>
        /// <param name="Description">The transfer description that is to be contained in the packet.</param>
        /// <param name="Structure">The structure of the packet.</param>
        /// <returns>An Enumerable containing the packets that make up the description.</returns>
        public virtual IEnumerable<IRawPacket> CreateTransferDescription(ITransferDescription Description, IPacketStructure Structure)
        {
            if (Description == null)
            {
                throw new ArgumentNullException(nameof(Description));
            }

            return this.CreateTransferDescription(Description.GetBytes(), Structure);
        }

        /// <summary>
        /// Creates a TransferDescription packet from the given parameters, according to the PacketStructure.
        /// </summary>
        /// <param name="TransferDescription">The transfer description that is to be contained in the packet.</param>
        /// <param name="Structure">The structure of the packet.</param>
        /// <returns>An Enumerable containing the packets that make up the description.</returns>
        public virtual IEnumerable<IRawPacket> CreateTransferDescription(byte[] TransferDescription, IPacketStructure Structure)
        {
            if (TransferDescription == null)
            {
                throw new ArgumentNullException(nameof(TransferDescription));
            }

            return this.CreatePackets(TransferDescription, KnownPacketTypes.TransferDescriptionOffer, Structure);
        }

        /// <summary>
        /// Extracts the transfer description from a set of packets.
        /// </summary>
        /// <param name="Packets">The packets whose data is to be parsed.</param>
        /// <returns>A transfer description</returns>
        public virtual ITransferDescription ParseTransferDescription(IEnumerable<IRawPacket> Packets)
        {
            if (Packets == null)
            {
                throw new ArgumentNullException(nameof(Packets));
            }
            using (var Data = this.AssembleBinaryData(Packets, KnownPacketTypes.TransferDescriptionOffer))
            {
                // The parse is bounded by Data.Count and runs before Data is disposed.
                return new TransferDescription(Data.GetUnderlyingArray(), 0, Data.Count);
            }
        }

        /// <summary>
        /// Creates an acceptance packet, according to the PacketStructure.
        /// </summary>
        /// <param name="Structure">The structure of the packet.</param>
        /// <returns>Enumerable containing the packet.</returns>
        public virtual IEnumerable<IRawPacket> CreateAcceptance(IPacketStructure Structure)
        {
            // Sends a plain acceptance: the word with no element entries.
            return this.CreateAcceptance(new List<ITransferElement>(), Structure);
        }

        /// <summary>
        /// Creates an acceptance packet, according to the PacketStructure, which indicates that all elements are acceptable.
        /// </summary>
        /// <param name="Structure">The structure of the packet.</param>
        /// <returns>Enumerable containing the packet.</returns>
        public virtual IEnumerable<IRawPacket> CreateAcceptance(IEnumerable<ITransferElement> Elements, IPacketStructure Structure)
        {
            if (Elements == null)
            {
                throw new ArgumentNullException(nameof(Elements));
            }

            // Answer layout: one length byte, the word, then one ID and completed size pair per
            // element. ParseAnswer reads each value of a pair with GetULong.
            var Acceptance = new List<byte>();

            byte[] Content = EndianSafeBitConverter.GetBytes("ACCEPT");
            // The word's length must fit in a single byte. The checked cast throws instead of
            // writing a wrapped value.
            Acceptance.Add(checked((byte)Content.Length));
            Acceptance.AddRange(Content);
            foreach (var Element in Elements)
            {
                Acceptance.AddRange(EndianSafeBitConverter.GetBytes(Element.ID));
                Acceptance.AddRange(EndianSafeBitConverter.GetBytes(Element.CompletedSize));
            }

            return this.CreateAcceptance(Acceptance.ToArray(), Structure);
        }

        /// <summary>
        /// Creates an acceptance packet with the given data as the acceptance data, according to the PacketStructure.
        /// </summary>
        /// <param name="Acceptance">The data that is to be sent.</param>
        /// <param name="Structure">The structure of the packet.</param>
        /// <returns>An Enumerable containing the packets that make up the response.</returns>
        public virtual IEnumerable<IRawPacket> CreateAcceptance(byte[] Acceptance, IPacketStructure Structure)
        {
            if (Acceptance == null)
            {
                throw new ArgumentNullException(nameof(Acceptance));
            }

            return this.CreatePackets(Acceptance, KnownPacketTypes.TransferDescriptionAnswer, Structure);
        }

        /// <summary>
        /// Creates a refusal packet, according to the PacketStructure.
        /// </summary>
        /// <param name="Structure">The structure of the packet.</param>
        /// <returns>Enumerable containing the packet.</returns>
        public virtual IEnumerable<IRawPacket> CreateRefusal(IPacketStructure Structure)
        {
            var Content = new List<byte>();

            byte[] Data = EndianSafeBitConverter.GetBytes("REFUSE");
            // A refusal uses the same framing as an acceptance but carries no element pairs.
            Content.Add(checked((byte)Data.Length));
            Content.AddRange(Data);

            return this.CreatePackets(Content.ToArray(), KnownPacketTypes.TransferDescriptionAnswer, Structure);
        }

        /// <summary>
        /// Parses an answer to a transfer description. Updates the completed sizes in the description with the ones in the acceptance packet.
        /// </summary>
        /// <param name="Packets">The packets containing the answer.</param>
        /// <param name="Description">The description whose size is to be updated.</param>
        /// <returns>True in if the acceptance packets were given, false otherwise.</returns>
        public virtual bool ParseAnswer(IEnumerable<IRawPacket> Packets, ITransferDescription Description)
        {
            if (Packets == null)
            {
                throw new ArgumentNullException(nameof(Packets));
            }

            if (Description == null)
            {
                throw new ArgumentNullException(nameof(Description));
            }

            using var Data = this.AssembleBinaryData(Packets, KnownPacketTypes.TransferDescriptionAnswer);

            bool IsAcceptance;

            // Data[0] is the word length, and the word starts right after it at index 1.
            int Place = 1;
            byte[] Answer = Data.GetUnderlyingArray().Copy(Place, Data[0]);
            Place += Data[0];
            // Only the exact words ACCEPT and REFUSE are recognised. Anything else throws.
            if (Answer.Compare(EndianSafeBitConverter.GetBytes("ACCEPT")))
            {
                IsAcceptance = true;
            }
            else if (Answer.Compare(EndianSafeBitConverter.GetBytes("REFUSE")))
            {
                IsAcceptance = false;
            }
            else
            {
                throw new ArgumentException("Packet data is not recognized as an acceptance or refusal", nameof(Packets));
            }

            // All bytes after the word are read as ID and size pairs. They are also applied for a
            // refusal. Updates are made in order, so an exception midway leaves the earlier ones
            // in place.
            while (Place < Data.Count)
            {
                try
                {
                    ulong ID = EndianSafeBitConverter.GetULong(Data.GetUnderlyingArray(), ref Place);
                    ulong CompletedSize = EndianSafeBitConverter.GetULong(Data.GetUnderlyingArray(), ref Place);
                    // Elements wraps the description's own dictionary, so the assignment below
                    // changes the description's element directly. Non-file elements are rejected
                    // with a ProtocolException, which propagates unchanged.
                    if (Description.Elements[ID].Type != ElementType.File)
                    {
                        throw new ProtocolException("Only file type elements can be updated.");
                    }
                    Description.Elements[ID].CompletedSize = CompletedSize;
                }
                catch (KeyNotFoundException e)
                {
                    // Only an unknown ID is turned into an ArgumentException naming Description.
                    throw new ArgumentException("Provided description does not contain the element specified in the response.", nameof(Description), e);
                }
            }

            return IsAcceptance;
        }

        /// <summary>
        /// Checks whether the given packets contain a refusal.
        /// </summary>
        /// <param name="Packets">Packets to be checked.</param>
        /// <returns>True if the packets contained refusal data.</returns>
        public bool IsRefusal(IEnumerable<IRawPacket> Packets)
        {
            if (Packets == null)
            {
                throw new ArgumentNullException(nameof(Packets));
            }

            // Any packet of another type gives false before assembly is attempted.
            foreach (var Packet in Packets)
            {
                if (!Packet.IsOfPacketType(KnownPacketTypes.TransferDescriptionAnswer))
                {
                    return false;
                }
            }
            using var Data = this.AssembleBinaryData(Packets, KnownPacketTypes.TransferDescriptionAnswer);

            // Only the word is compared, and any trailing element pairs are ignored.
            return Data.GetUnderlyingArray().Copy(1, Data[0]).Compare(EndianSafeBitConverter.GetBytes("REFUSE"));
        }

    }
}

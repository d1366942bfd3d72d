using System;
using System.Collections.Generic;
using System.Linq;
using Almebex.Bcl.Protocol.Packets.Structure;
using Almebex.Bcl.Utility;
using Almebex.Bcl.Utility.Arrays;

namespace Almebex.Bcl.Protocol.Packets
{
    /// <summary>
    /// Provides utilities to negotiate the features used between peers.
    /// </summary>
    public class FeatureNegotiationPacket : Packet
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public FeatureNegotiationPacket(IArrayFactory ArrayFactory) : base(ArrayFactory)
        { }

        /// <summary>
        /// Create an offer to share features.
        /// </summary>
        /// <param name="FeatureFlags">A list of category -> flags. The flags can't be empty nor
        /// more than <see cref="byte.MaxValue"/> nor categories.</param>
        /// <param name="Structure">Which structure of packet to use.</param>
        /// <returns>The bytes of the packet.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="FeatureFlags"/> is
        /// null.</exception>
        /// <exception cref="ArgumentException">Invalid feature flags.</exception>
        public virtual IEnumerable<IRawPacket> CreateOffer
        (IDictionary<string, IEnumerable<byte[]>> FeatureFlags, 
            IPacketStructure Structure)
        {
            // Each category is written as a length byte, the encoded name, then each flag as a
            // length byte and its bytes, closed by a 0x00. For example, a name encoding to 3 bytes
            // N with flags {a,b} and {c} gives [3,N0,N1,N2,2,a,b,1,c,0], which is 10 bytes.
            if (FeatureFlags == null) throw new ArgumentNullException(nameof(FeatureFlags));
            List<byte> FlagList = new List<byte>();
            foreach (var Category in FeatureFlags)
            {
                byte[] Name = EndianSafeBitConverter.GetBytes(Category.Key);
                // Lengths are one byte, so names may encode to at most 255 bytes. At 256 the
                // checked cast throws, and that is rethrown as ArgumentException.
                try { FlagList.Add(checked((byte)Name.Length)); }
                catch (OverflowException e)
                {
                    throw new ArgumentException
                        ("Category name is longer than the maximum allowed.",
                                nameof(FeatureFlags), e);
                }
                FlagList.AddRange(Name);
                foreach (byte[] Flag in Category.Value)
                {
                    // A zero length byte is what ends a category's flag list in ParseOffer. An
                    // empty flag would therefore cut the list short, so it is rejected here.
                    if (Flag.Length == 0) throw new ArgumentException("Feature flag can't be empty.", nameof(FeatureFlags));
                    try { FlagList.Add(checked((byte)Flag.Length)); }
                    catch (OverflowException e)
                    {
                        throw new ArgumentException
                            ("Feature flag is longer than the maximum allowed.",
                                    nameof(FeatureFlags), e);
                    }
                    FlagList.AddRange(Flag);
                }
                // This terminator closes the flag list. A category with no flags still gets it, so
                // it encodes as name plus a single 0x00.
                FlagList.Add(0x00);
            }
            // With no categories the body is {0x00, 0x00}. ParseOffer stops at the first zero name
            // length and returns an empty dictionary.
            if (FeatureFlags.Count == 0)
            {
                FlagList.Add(0x00);
                FlagList.Add(0x00);
            }
            return CreateOffer(FlagList.ToArray(), Structure);
        }

        /// <summary>
        /// Create an offer to share features.
        /// </summary>
        /// <param name="FeatureFlags">A list of feature flags.</param>
        /// <param name="Structure">Which structure of packet to use.</param>
        /// <returns>The bytes of the packet.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="FeatureFlags"/> is
        /// null.</exception>
        /// <exception cref="ArgumentException">Invalid feature flags.</exception>
        public virtual IEnumerable<IRawPacket> CreateOffer
        (byte[] FeatureFlags, IPacketStructure Structure)
        {
            if (FeatureFlags == null) throw new ArgumentNullException(nameof(FeatureFlags));
            return CreatePackets(FeatureFlags, KnownPacketTypes.FeatureNegotiationOffer,
                Structure);
        }

        /// <summary>
        /// Parse a received offer to share features.
        /// </summary>
        /// <param name="Packets">Full packet data after prefix.</param>
        /// <returns>The offered feature flags, grouped by category.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="Packets"/> is 
        /// null.</exception>
        /// <exception cref="FormatException">Packets are not valid.</exception>
        public virtual IDictionary<string, IEnumerable<byte[]>> ParseOffer
        (IEnumerable<IRawPacket> Packets)
        {
            if (Packets == null) throw new ArgumentNullException(nameof(Packets));
            // The layout read here is the one CreateOffer writes. Any change to the encoding must
            // be made on both sides.
            IArray BinaryData = AssembleBinaryData(Packets,
                KnownPacketTypes.FeatureNegotiationOffer);
            int i = 0;
            Dictionary<string, IEnumerable<byte[]>> Result = new Dictionary<string, IEnumerable<byte[]>>();
            while (i < BinaryData.Count)
            {
                byte CategoryNameLength = BinaryData[i++];
                // A zero name length ends the data, even if bytes follow it.
                if (CategoryNameLength == 0x00) break;
                string CategoryName = EndianSafeBitConverter.GetString
                    (BinaryData.GetUnderlyingArray(), i, CategoryNameLength);
                i += CategoryNameLength;
                List<byte[]> FeatureFlags = new List<byte[]>();
                // Flags are read until a zero length byte. This is why CreateOffer rejects empty
                // flags.
                while (BinaryData[i] != 0x00)
                {
                    byte Length = BinaryData[i++];
                    byte[] FlagName = new byte[Length];
                    Buffer.BlockCopy(BinaryData.GetUnderlyingArray(), i, FlagName, 0, FlagName.Length);
                    i += Length;
                    FeatureFlags.Add(FlagName);
                }
                // Dictionary.Add throws ArgumentException if a category name appears twice in the
                // data.
                Result.Add(CategoryName, FeatureFlags);
                // Steps past the 0x00 that closed this category's flag list.
                ++i;
            }
            return Result;
        }

        /// <summary>
        /// Create a negative response to a feature offer.
        /// </summary>
        /// <param name="Structure">Which structure of packet to use.</param>
        /// <returns>The bytes of the packet.</returns>
        public virtual IEnumerable<IRawPacket> CreateRefusal(IPacketStructure Structure) =>
            CreateResponse(new Dictionary<string, byte[]>(1) { { "ADDITIONAL", new byte[0] } }, 
                 Structure);

        /// <summary>
        /// Create a negative response to a feature offer.
        /// </summary>
        /// <param name="Categories">Categories refused.</param>
        /// <param name="Structure">Which structure of packet to use.</param>
        /// <returns>The bytes of the packet.</returns>
        public virtual IEnumerable<IRawPacket> CreateRefusal
        (IEnumerable<string> Categories, IPacketStructure Structure)
        {
            if (Categories == null) throw new ArgumentNullException(nameof(Categories));
            // Each refused category carries an empty value, which IsResponseAccepted counts as a
            // refusal. ToDictionary throws if the same category is given twice.
            return CreateResponse(Categories.ToDictionary(x => x, _ => new byte[0]), Structure);
        }

        /// <summary>
        /// Create a response to a feature offer.
        /// </summary>
        /// <param name="FeatureFlags">Categories accepted with their appended data.</param>
        /// <param name="Structure">Which structure of packet to use.</param>
        /// <returns>The bytes of the packet.</returns>
        public virtual IEnumerable<IRawPacket> CreateResponse
        (IDictionary<string, byte[]> FeatureFlags, IPacketStructure Structure)
        {
            if (FeatureFlags == null) throw new ArgumentNullException(nameof(FeatureFlags));
            List<byte> Buffer = new List<byte>();
            // Each entry is written as a name length byte, the encoded name, a value length byte
            // and the value, with no terminator per entry. For example, a name of 2 bytes with a
            // 3-byte value takes 1+2+1+3 = 7 bytes.
            foreach (KeyValuePair<string, byte[]> Category in FeatureFlags)
            {
                byte[] StringValue = EndianSafeBitConverter.GetBytes(Category.Key);
                try { Buffer.Add(checked((byte)StringValue.Length)); }
                catch (OverflowException e)
                {
                    throw new ArgumentException
                        ("The name of the feature flag is longer than the maximum allowed.",
                                nameof(FeatureFlags), e);
                }
                Buffer.AddRange(StringValue);
                // The value may be empty, and that marks the category as refused. It may be at
                // most 255 bytes.
                try { Buffer.Add(checked((byte)Category.Value.Length)); }
                catch (OverflowException e)
                {
                    throw new ArgumentException
                        ("Feature flag is longer than the maximum allowed.",
                                nameof(FeatureFlags), e);
                }
                Buffer.AddRange(Category.Value);
            }
            // An empty response is a single 0x00, which ParseResponse reads as the end of the
            // data.
            if (FeatureFlags.Count == 0)
            {
                Buffer.Add(0x00);
            }
            return CreateResponse(Buffer.ToArray(), Structure);
        }

        /// <summary>
        /// Create a response to a feature offer.
        /// </summary>
        /// <param name="FeatureFlags">Serialized response to send.</param>
        /// <param name="Structure">Which structure of packet to use.</param>
        /// <returns>The bytes of the packet.</returns>
        public virtual IEnumerable<IRawPacket> CreateResponse
            (byte[] FeatureFlags, IPacketStructure Structure)
        {
            if (FeatureFlags == null) throw new ArgumentNullException(nameof(FeatureFlags));
            return CreatePackets(FeatureFlags, KnownPacketTypes.FeatureNegotiationResponse, Structure);
        }

        /// <summary>
        /// Parse a received response to a feature offer.
        /// </summary>
        /// <param name="Packets">Full packet data after prefix.</param>
        /// <returns>The answered categories with their appended data.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="Packets"/> is 
        /// null.</exception>
        /// <exception cref="FormatException">Packets are not valid.</exception>
        public virtual IDictionary<string, byte[]> ParseResponse
            (IEnumerable<IRawPacket> Packets)
        {
            if (Packets == null) throw new ArgumentNullException(nameof(Packets));
            IArray BinaryData = AssembleBinaryData(Packets,
                KnownPacketTypes.FeatureNegotiationResponse);
            Dictionary<string, byte[]> Result = new Dictionary<string, byte[]>();
            int i = 0;
            while (i < BinaryData.Count)
            {
                byte Length = BinaryData[i++];
                // Only the name length ends the data. A zero value length is valid and yields an
                // empty value.
                if (Length == 0) break;
                string CategoryName = EndianSafeBitConverter.GetString(
                    BinaryData.GetUnderlyingArray(), i, Length);
                i += Length;
                // The value length byte directly follows the name. There is no per-entry
                // terminator to skip, unlike in ParseOffer.
                byte ValueLength = BinaryData[i++];
                byte[] Value = new byte[ValueLength];
                Buffer.BlockCopy(BinaryData.GetUnderlyingArray(), i, Value, 0, Value.Length);
                i += ValueLength;
                Result.Add(CategoryName, Value);
            }
            return Result;
        }

        /// <summary>
        /// Check whether every category of a response was accepted.
        /// </summary>
        /// <param name="FeatureFlags">Parsed response.</param>
        /// <returns>True if no category was refused.</returns>
        public virtual bool IsResponseAccepted(IDictionary<string, byte[]> FeatureFlags)
        {
            if (FeatureFlags == null)
                throw new ArgumentNullException(nameof(FeatureFlags));
            // An empty value means the category was refused. An empty dictionary has nothing
            // refused, so it counts as accepted.
            return FeatureFlags.All(x => x.Value.Length != 0);
        }

        /// <summary>
        /// Create a confirmation of the feature negotiation.
        /// </summary>
        /// <param name="Structure">Which structure of packet to use.</param>
        /// <returns>The bytes of the packet.</returns>
        public virtual IEnumerable<IRawPacket> CreateConfirmation
            (IPacketStructure Structure) =>
            CreatePackets(EndianSafeBitConverter.GetBytes("CONFIRM"),
                KnownPacketTypes.FeatureNegotiationConfirmation, Structure);

        /// <summary>
        /// Parse a confirmation of the feature negotiation.
        /// </summary>
        /// <param name="Packets">Received packets of the confirmation.</param>
        /// <returns>Whether or not the negotiation was confirmed.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="Packets"/> is 
        /// null.</exception>
        /// <exception cref="FormatException">Packets are not valid.</exception>
        public virtual bool ParseConfirmation(IEnumerable<IRawPacket> Packets)
        {
            if (Packets == null) throw new ArgumentNullException(nameof(Packets));
            IArray Array = AssembleBinaryData(Packets, 
                KnownPacketTypes.FeatureNegotiationConfirmation);
            // The confirmation is valid only if the whole assembled body equals the same "CONFIRM"
            // encoding that CreateConfirmation sends.
            return ArrayUtilities.Compare(Array.ToArray(),
                EndianSafeBitConverter.GetBytes("CONFIRM"));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Almebex.Bcl.Protocol.Packets.Structure;
using Almebex.Bcl.Utility;
using Almebex.Bcl.Utility.Arrays;
using Almebex.Bcl.Protocol.FeatureFlags;

namespace Almebex.Bcl.Protocol.Packets
{
    /// <summary>
    /// The packet used for key negotiation.
    /// </summary>
    public class KeyNegotiationPacket : Packet
    {
        /// <summary>
        /// Initializes a new key negotiation packet.
        /// </summary>
        /// <param name="ArrayFactory">The array factory to use.</param>
        public KeyNegotiationPacket(IArrayFactory ArrayFactory) : base(ArrayFactory) { }

        /// <summary>
        /// Creates an offer for key negotiations.
        /// </summary>
        /// <param name="SupportedKeyExchanges">The key exchanges that are supported.</param>
        /// <param name="SupportedCiphers">The ciphers that are supported.</param>
        /// <returns>The packets that contain the "offer".</returns>
        public virtual IEnumerable<IRawPacket> CreateOffer(IEnumerable<KeyExchangeFlag> SupportedKeyExchanges, IEnumerable<CipherFlag> SupportedCiphers, IPacketStructure Structure)
        {
            if (SupportedKeyExchanges == null)
                throw new ArgumentNullException(nameof(SupportedKeyExchanges));
            if (SupportedCiphers == null)
                throw new ArgumentNullException(nameof(SupportedCiphers));

            return CreateOffer(SupportedKeyExchanges.Select(x => x.GetBytes()), SupportedCiphers.Select(x => x.GetBytes()), Structure);
        }

        /// <summary>
        /// Creates an offer for key negotiations.
        /// </summary>
        /// <param name="SupportedKeyExchanges">The key exchanges that are supported (raw bytes).</param>
        /// <param name="SupportedCiphers">The ciphers that are supported (raw bytes).</param>
        /// <returns>The packets that contain the "offer".</returns>
        public virtual IEnumerable<IRawPacket> CreateOffer(IEnumerable<byte[]> SupportedKeyExchanges, IEnumerable<byte[]> SupportedCiphers, IPacketStructure Structure)
        {
            if (SupportedKeyExchanges == null)
                throw new ArgumentNullException(nameof(SupportedKeyExchanges));
            if (SupportedCiphers == null)
                throw new ArgumentNullException(nameof(SupportedCiphers));

            // The offer payload is two lists, each entry a length byte followed by that many
            // bytes, and each list closed by a 0 byte. For example, key exchanges {"ab"} and
            // ciphers {"xyz"} give [2,'a','b',0,3,'x','y','z',0], which is 9 bytes.
            List<byte> data = new List<byte>();
            foreach(byte[] x in SupportedKeyExchanges)
            {
                try
                {
                    // The checked cast rejects entries longer than 255 bytes, because the length
                    // must fit in one byte. The OverflowException is rethrown as ArgumentException
                    // so callers see which argument was at fault.
                    data.Add(checked((byte)x.Length));
                }
                catch(OverflowException ex)
                {
                    throw new ArgumentException("Key exchange type is longer than the maximum allowed.", nameof(SupportedKeyExchanges), ex);
                }
                data.AddRange(x);
            }
            // This terminator byte lets ParseOffer tell where the key exchange list ends.
            data.Add(0);
            foreach(byte[] x in SupportedCiphers)
            {
                try
                {
                    // This uses the same one-byte length rule as the key exchange list.
                    data.Add(checked((byte)x.Length));
                }
                catch (OverflowException ex)
                {
                    throw new ArgumentException("Encryption type is longer than the maximum allowed.", nameof(SupportedCiphers), ex);
                }
                data.AddRange(x);
            }
            // The cipher list needs its own terminator, or ParseOffer rejects the offer as
            // unterminated.
            data.Add(0);
            return CreatePackets(data.ToArray(), KnownPacketTypes.KeyNegotiationOffer, Structure);
        }

        /// <summary>
        /// Parses the "offer" packets.
        /// </summary>
        /// <param name="Packets">The packets to parse.</param>
        /// <returns>The supported key exchanges and the supported ciphers.</returns>
        public virtual (IEnumerable<byte[]> SupportedKeyExchanges, IEnumerable<byte[]> SupportedCiphers) ParseOffer(IEnumerable<IRawPacket> Packets)
        {
            if (Packets == null)
                throw new ArgumentNullException(nameof(Packets));

            IArray data = AssembleBinaryData(Packets, KnownPacketTypes.KeyNegotiationOffer);
            int index = 0;
            List<byte[]> negotiations = new List<byte[]>();
            // A 0 byte in length position ends the list, and running out of data also stops the
            // loop. The check below tells these two cases apart.
            while(index < data.Count && data[index] != 0)
            {
                byte length = data[index++];
                // Comparing the length against the bytes left after the length byte keeps the copy
                // inside Count.
                if (length > data.Count - index)
                    throw new ArgumentException("The offer contains a key exchange that is longer than the data provided.", nameof(Packets));
                byte[] negotiation = new byte[length];
                Buffer.BlockCopy(data.GetUnderlyingArray(), index, negotiation, 0, negotiation.Length);
                index = index + length;
                negotiations.Add(negotiation);
            }
            // If the loop stopped because the data ran out rather than on a 0 byte, the list was
            // never terminated.
            if (index >= data.Count)
                throw new ArgumentException("The offer ended before the list of key exchanges was terminated.", nameof(Packets));
            // Skips the key exchange terminator so the cipher list starts at its first length
            // byte.
            index = index + 1;
            List<byte[]> encryptions = new List<byte[]>();
            while (index < data.Count && data[index] != 0)
            {
                byte length = data[index++];
                if (length > data.Count - index)
                    throw new ArgumentException("The offer contains a cipher that is longer than the data provided.", nameof(Packets));
                byte[] encryption = new byte[length];
                Buffer.BlockCopy(data.GetUnderlyingArray(), index, encryption, 0, encryption.Length);
                index = index + length;
                encryptions.Add(encryption);
            }
            // Any bytes after the cipher terminator are ignored.
            if (index >= data.Count)
                throw new ArgumentException("The offer ended before the list of ciphers was terminated.", nameof(Packets));
            return (negotiations, encryptions);
        }

        /// <summary>
        /// Creates a response to indicate that no key negotiations are possible.
        /// </summary>
        /// <returns>Packets that contain this response.</returns>
        public virtual IEnumerable<IRawPacket> CreateRefusal(IPacketStructure Structure)
        {
            // A refusal is a response with two zero-length entries, so its payload is [0,0].
            return CreateResponse(new byte[0], new byte[0], Structure);
        }

        /// <summary>
        /// Creates a response to indicate the chosen ways for key negotiations.
        /// </summary>
        /// <param name="ChoosenKeyExchange">The key exchange to use.</param>
        /// <param name="ChoosenCipher">The cipher to use.</param>
        /// <param name="Structure">The packet structure to use.</param>
        /// <returns>The packets that just got created.</returns>
        public virtual IEnumerable<IRawPacket> CreateResponse(KeyExchangeFlag ChoosenKeyExchange, CipherFlag ChoosenCipher, IPacketStructure Structure)
        {
            // Null flags pass through as null arrays, so the byte overload throws
            // ArgumentNullException for them.
            return CreateResponse(ChoosenKeyExchange?.GetBytes(), ChoosenCipher?.GetBytes(), Structure);
        }

        /// <summary>
        /// Creates a response to indicate the chosen ways for key negotiations.
        /// </summary>
        /// <param name="ChoosenKeyExchange">The key exchange to use (raw bytes).</param>
        /// <param name="ChoosenCipher">The cipher to use (raw bytes).</param>
        /// <param name="Structure">The packet structure to use.</param>
        /// <returns>The packets that just got created.</returns>
        public virtual IEnumerable<IRawPacket> CreateResponse(byte[] ChoosenKeyExchange, byte[] ChoosenCipher, IPacketStructure Structure)
        {
            if (ChoosenKeyExchange == null)
                throw new ArgumentNullException(nameof(ChoosenKeyExchange));
            if (ChoosenCipher == null)
                throw new ArgumentNullException(nameof(ChoosenCipher));

            // Unlike the offer, the response has no terminators, only two length-prefixed fields.
            // For example, "ab" and "xyz" give [2,'a','b',3,'x','y','z'].
            var data = new List<byte>();
            try
            {
                data.Add(checked((byte)ChoosenKeyExchange.Length));
            }
            catch (OverflowException ex)
            {
                throw new ArgumentException("Key exchange is longer than the maximum allowed.", nameof(ChoosenKeyExchange), ex);
            }
            data.AddRange(ChoosenKeyExchange);
            try
            {
                data.Add(checked((byte)ChoosenCipher.Length));
            }
            catch (OverflowException ex)
            {
                throw new ArgumentException("Cipher is longer than the maximum allowed.", nameof(ChoosenCipher), ex);
            }
            data.AddRange(ChoosenCipher);

            return CreatePackets(data.ToArray(), KnownPacketTypes.KeyNegotiationResponse, Structure);
        }

        /// <summary>
        /// Parses the "response" packets.
        /// </summary>
        /// <param name="Packets">The packets to parse.</param>
        /// <returns>Tuple containing the chosen key exchange and the chosen cipher.</returns>
        public virtual (byte[] ChoosenKeyExchange, byte[] ChoosenCipher) ParseResponse(IEnumerable<IRawPacket> Packets)
        {
            if (Packets == null)
                throw new ArgumentNullException(nameof(Packets));

            IArray data = AssembleBinaryData(Packets, KnownPacketTypes.KeyNegotiationResponse);
            int index = 0;

            // An empty payload has no length byte to read.
            if (index >= data.Count)
                throw new ArgumentException("The response is too short.", nameof(Packets));
            byte length = data[index++];
            // A key exchange length of 0 is accepted, which is how a refusal reads back.
            if (length > data.Count - index)
                throw new ArgumentException("The response contains a key exchange that is longer than the data provided.", nameof(Packets));
            byte[] exchange = ArrayUtilities.Copy(data.GetUnderlyingArray(), index, length);
            index = index + exchange.Length;
            // At least the cipher length byte must follow the key exchange.
            if (index >= data.Count)
                throw new ArgumentException("The response is too short.", nameof(Packets));
            length = data[index++];
            if (length > data.Count - index)
                throw new ArgumentException("The response contains a cipher that is longer than the data provided.", nameof(Packets));
            // Any bytes after the cipher are ignored.
            byte[] encryption = ArrayUtilities.Copy(data.GetUnderlyingArray(), index, length);

            return (exchange, encryption);
        }
    }
}

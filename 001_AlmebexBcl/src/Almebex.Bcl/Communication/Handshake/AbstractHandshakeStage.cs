/*
 * Gathers a message that may span several packets during a handshake. It reads one packet from the
 * context's processor, then keeps reading while the latest packet reports that it is continued,
 * and caps the total at MaximalPacketCount. Subclasses supply the context and array factory
 * through the base handler and call GetPackets for each exchange.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Logging;
using Almebex.Bcl.Protocol;
using Almebex.Bcl.Protocol.Packets;
using Almebex.Bcl.Utility.Arrays;

namespace Almebex.Bcl.Communication.Handshake
{
    public abstract class AbstractHandshakeStage : AbstractCommunicationHandler
    {
        /// <summary>
        /// Upper bound on the packets accepted per GetPackets call, counting the first one; the
        /// constructor rejects values below 1.
        /// </summary>
        public int MaximalPacketCount { get; }

        protected AbstractHandshakeStage(ICommunicationContext Context, IArrayFactory ArrayFactory, int MaximalPacketCount) : base(Context, ArrayFactory)
        {
            if (MaximalPacketCount < 1)
            {
                throw new ArgumentException("MaximalPacketCount must be positive.", nameof(MaximalPacketCount));
            }
            this.MaximalPacketCount = MaximalPacketCount;
        }

        protected virtual async Task<IEnumerable<IRawPacket>> GetPackets()
        {
            var packets = new List<IRawPacket>();
            // Each read waits at most Context.ReceiveTimeout; a timeout or failure from the
            // processor propagates, and the packets collected so far are dropped.
            var packet = await Context.Processor.GetItemAsync(Context.ReceiveTimeout).ConfigureAwait(false);
            packets.Add(packet);
            int packetCount = 1;
            // With MaximalPacketCount 3, packets one to three are read; if the third is still
            // continued, packetCount is 3 and the check throws, so the last accepted packet must
            // end the chain.
            while (packet.IsContinued())
            {
                if (packetCount >= MaximalPacketCount)
                {
                    Logger.Log(this, LogLevel.Error, "The packets in the exchange contained more elements", nameof(GetPackets));
                    throw new ProtocolException("The certificate exchange response contained multiple packets. The connection was terminated.");
                }
                packet = await Context.Processor.GetItemAsync(Context.ReceiveTimeout).ConfigureAwait(false);
                packets.Add(packet);
                packetCount++;
            }
            return packets;
        }
    }
}

/*
 * Reads raw packets one by one from a processor and collects them until a packet reports that it
 * is not continued.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Almebex.Bcl.Protocol.Packets;

namespace Almebex.Bcl.Dataflow
{
    public static class RawPacketProcessorExtensions
    {
        public static async Task<IEnumerable<IRawPacket>> GetFullPacketAsync(this ICommunicationProcessor<IRawPacket> Processor, int Timeout)
        {
            List<IRawPacket> packets = new List<IRawPacket>();
            do
            {
                packets.Add(await Processor.GetItemAsync(Timeout).ConfigureAwait(false));
            }while (packets.Last().IsContinued());

            return packets;
        }
    }
}

using Almebex.Bcl.Dataflow;
using Almebex.Bcl.Protocol.Packets;
using Almebex.Bcl.Protocol.Packets.Structure;
using System.Threading;

namespace Almebex.Bcl.Communication.Utility
{
    /// <summary>
    /// Holds data that is relevant to the current communication process.
    /// </summary>
    public interface ICommunicationContext
    {
        /// <summary>
        /// Gets the processor used in the communicaton.
        /// </summary>
        ICommunicationProcessor<IRawPacket> Processor { get; }

        /// <summary>
        /// Gets the communicator used in the communication.
        /// </summary>
        ICommunicator Communicator { get; }

        /// <summary>
        /// Gets the packet structure that represents the packet structure used at the current communication stage by
        /// this communicator.
        /// </summary>
        IPacketStructure OwnStructure { get; }

        /// <summary>
        /// Gets the packet structure that represents the packet structure used at the current communication stage by
        /// the other communicator.
        /// </summary>
        IPacketStructure OtherStructure { get; }

        /// <summary>
        /// Gets the <see cref="T:ISequenceProvider"/> which manages the own sequence count of this context.
        /// </summary>
        ISequenceProvider OwnSequence { get; }

        /// <summary>
        /// Gets the <see cref="T:ISequenceProvider"/> which manages the sequence count of the other end of this
        /// context.
        /// </summary>
        ISequenceProvider OtherSequence { get; }

        /// <summary>
        /// Gets or sets the communication timeout for sending packets.
        /// </summary>
        int SendTimeout { get; set; }

        /// <summary>
        /// Gets or sets the communication timeout for receiving packets.
        /// </summary>
        int ReceiveTimeout { get; set; }

        /// <summary>
        /// Gets or sets the communication timeout for receiving the closing packet at the end of the communication.
        /// </summary>
        int EndingTimeout { get; set; }

        /// <summary>
        /// Gets the <see cref="T:CancellationToken"/> that is used to indicate so stall operations regarding this
        /// context.
        /// </summary>
        CancellationToken Cancel { get; }
    }
}

using System.Collections.Generic;
using Almebex.Bcl.Dataflow.Pipeline;
using Almebex.Bcl.Protocol.FeatureFlags;
using Almebex.Bcl.Protocol.Packets;
using Almebex.Bcl.Security.Utility;

namespace Almebex.Bcl.Communication.Cipher
{
    /// <summary>
    /// Represents a container that holds all processing flags for securing and authenticating communication.
    /// </summary>
    public interface ICipherContainer
    {
        /// <summary>
        /// Gets the outgoing cipher.
        /// </summary>
        IPipelineConsumerProducer<IRawPacket, IRawPacket> OutgoingCipher { get; }

        /// <summary>
        /// Gets the incoming cipher.
        /// </summary>
        IPipelineConsumerProducer<IRawPacket, IRawPacket> IncomingCipher { get; }

        /// <summary>
        /// Gets a value indicating whether the communication is encrypted using the cipher.
        /// </summary>
        bool IsEncrypted { get; }

        /// <summary>
        /// Gets a value indicating whether the communication is authenticated using the cipher.
        /// </summary>
        bool IsAuthenticated { get; }

        /// <summary>
        /// Gets the size of the authentication code.
        /// </summary>
        int MacSize { get; }

        /// <summary>
        /// Gets the cipher used to protect and authenticate the communication.
        /// </summary>
        CipherFlag Cipher { get; }

        /// <summary>
        /// Gets the clearable resources that are allocated by the cipher.
        /// </summary>
        IReadOnlyCollection<IClearable> Clearables { get; }
    }
}

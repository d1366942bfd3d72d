using System;
using System.Collections.Generic;
using Almebex.Bcl.Dataflow.Pipeline;
using Almebex.Bcl.Protocol.FeatureFlags;
using Almebex.Bcl.Protocol.Packets;
using Almebex.Bcl.Security.Utility;

namespace Almebex.Bcl.Communication.Cipher
{
    /// <summary>
    /// Represents a default implementation of the <see cref="ICipherContainer"/> interface.
    /// </summary>
    public class CipherContainer : ICipherContainer
    {
        /// <summary>
        /// Gets the outgoing cipher.
        /// </summary>
        public IPipelineConsumerProducer<IRawPacket, IRawPacket> OutgoingCipher { get; }

        /// <summary>
        /// Gets the incoming cipher.
        /// </summary>
        public IPipelineConsumerProducer<IRawPacket, IRawPacket> IncomingCipher { get; }

        /// <summary>
        /// Gets a value indicating whether the communication is encrypted using the cipher.
        /// </summary>
        public bool IsEncrypted { get; }

        /// <summary>
        /// Gets a value indicating whether the communication is authenticated using the cipher.
        /// </summary>
        public bool IsAuthenticated { get; }

        /// <summary>
        /// Gets the size of the authentication code.
        /// </summary>
        public int MacSize { get; }

        /// <summary>
        /// Gets the cipher used to protect and authenticate the communication.
        /// </summary>
        public CipherFlag Cipher { get; }

        /// <summary>
        /// Gets the clearable resources that are allocated by the cipher.
        /// </summary>
        public IReadOnlyCollection<IClearable> Clearables { get; }

        /// <summary>
        /// Initializes a new instance of <see cref="CipherContainer"/>.
        /// </summary>
        /// <param name="OutgoingCipher">The outgoing cipher.</param>
        /// <param name="IncomingCipher">The incoming cipher.</param>
        /// <param name="IsEncrypted">A value indicating whether the communication is encrypted.</param>
        /// <param name="IsAuthenticated">A value indicating whether the communication is authenticated.</param>
        /// <param name="MacSize">The size of the authentication code.</param>
        /// <param name="Cipher">The cipher.</param>
        /// <param name="Clearables">The clearable resources.</param>
        public CipherContainer(IPipelineConsumerProducer<IRawPacket, IRawPacket> OutgoingCipher,
            IPipelineConsumerProducer<IRawPacket, IRawPacket> IncomingCipher, bool IsEncrypted, bool IsAuthenticated,
            int MacSize, CipherFlag Cipher, IReadOnlyCollection<IClearable> Clearables)
        {
            // Both directions are required; a container always carries an outgoing and an incoming
            // stage, even when IsEncrypted and IsAuthenticated are both false.
            this.OutgoingCipher = OutgoingCipher ?? throw new ArgumentNullException(nameof(OutgoingCipher));
            this.IncomingCipher = IncomingCipher ?? throw new ArgumentNullException(nameof(IncomingCipher));
            this.IsEncrypted = IsEncrypted;
            this.IsAuthenticated = IsAuthenticated;
            // MacSize is stored as given, with no check against IsAuthenticated and no range
            // check, so zero or negative values pass through.
            this.MacSize = MacSize;
            this.Cipher = Cipher ?? throw new ArgumentNullException(nameof(Cipher));
            // Clearables may be empty but not null; the collection is kept by reference, so later
            // changes to it are seen here.
            this.Clearables = Clearables ?? throw new ArgumentNullException(nameof(Clearables));
        }
    }
}

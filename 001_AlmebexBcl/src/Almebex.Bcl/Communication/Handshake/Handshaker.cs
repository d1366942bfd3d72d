using Arrays = Almebex.Bcl.Utility.ArrayUtilities;
using System.Runtime.ExceptionServices;
using System.Collections.Generic;
using Almebex.Bcl.Logging;
using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Protocol;
using Almebex.Bcl.Protocol.Packets;
using Almebex.Bcl.Utility.Arrays;

namespace Almebex.Bcl.Communication.Handshake
{
    /// <summary>
    /// Implements a handshake stage.
    /// </summary>
    public partial class Handshaker : AbstractHandshakeStage
    {
        /// <summary>
        /// A list of all previously offered protocol versions, or <c>null</c> if nothing was offered yet.
        /// </summary>
        protected IEnumerable<byte[]> PreviouslyOfferedProtocolVersions { get; set; }
        /// <summary>
        /// A list of all previously offered certificates, or <c>null</c> if nothing was offered yet.
        /// </summary>
        protected IEnumerable<(byte[] Certificate, byte[] Algorithm)> PreviouslyOfferedCertificates { get; set; }

        /// <summary>
        /// A list of all offered protocol versions that were received, or <c>null</c> if nothing was received yet.
        /// </summary>
        protected IEnumerable<byte[]> ReceivedProtocolVersions { get; set; }
        /// <summary>
        /// A list of all offered certificates that were received, or <c>null</c> if nothing was received yet.
        /// </summary>
        protected IEnumerable<(byte[] Certificate, byte[] Algorithm)> ReceivedCertificates { get; set; }

        /// <summary>
        /// Creates a new instance of this class.
        /// </summary>
        public Handshaker(ICommunicationContext Context, IArrayFactory ArrayFactory, int MaximalPacketCount) : base(Context, ArrayFactory, MaximalPacketCount) { }
    }
}

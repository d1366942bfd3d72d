using System.Collections.Generic;
using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Protocol.FeatureFlags;
using Almebex.Bcl.Security.Certificate;
using Almebex.Bcl.Security.Utility;

namespace Almebex.Bcl.Communication.Handshake
{
    /// <summary>
    /// Represents the result of a certificate exchange.
    /// </summary>
    public interface ICertificateExchangeResult
    {
        /// <summary>
        /// Gets the context of the communication.
        /// </summary>
        ICommunicationContext CommunicationContext { get; }

        /// <summary>
        /// Gets the certificate of the other communicator.
        /// </summary>
        ICertificate OtherCertificate { get; }

        /// <summary>
        /// Gets the clearable resources that are created during the certificate exchange.
        /// </summary>
        IEnumerable<IClearable> Clearables { get; }

        /// <summary>
        /// Gets the protocol version used during communication.
        /// </summary>
        ProtocolVersionFlag ProtocolVersion { get; }
    }
}

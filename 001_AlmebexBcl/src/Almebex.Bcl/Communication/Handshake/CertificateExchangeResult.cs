using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Protocol.FeatureFlags;
using Almebex.Bcl.Security.Certificate;
using Almebex.Bcl.Security.Utility;
using System;
using System.Collections.Generic;

namespace Almebex.Bcl.Communication.Handshake
{
    /// <summary>A certificate exchange result.</summary>
    public class CertificateExchangeResult : ICertificateExchangeResult
    {
        /// <summary>The communication context.</summary>
        public ICommunicationContext CommunicationContext { get; }

        /// <summary>All handshake data which has to be cleaned.</summary>
        public IEnumerable<IClearable> Clearables { get; }

        /// <summary>The protcol version.</summary>
        public ProtocolVersionFlag ProtocolVersion { get; }

        /// <summary>The other certificate.</summary>
        public ICertificate OtherCertificate { get; }

        /// <summary>Creates a new certificate exchange result.</summary>
        /// <param name="CommunicationContext">The communication context.</param>
        /// <param name="Clearables">All handshake data which has to be cleaned.</param>
        /// <param name="ProtocolVersion">The protocol version to use.</param>
        /// <param name="OtherCertificate">The other certificate.</param>
        public CertificateExchangeResult(ICommunicationContext CommunicationContext, IEnumerable<IClearable> Clearables, ProtocolVersionFlag ProtocolVersion, ICertificate OtherCertificate)
        {
            // Arguments are checked in order, so when several are null the exception names the
            // first one; no property is ever null.
            this.CommunicationContext   = CommunicationContext  ?? throw new ArgumentNullException(nameof(CommunicationContext));
            // The sequence is stored as given and not copied, so whoever later clears the
            // handshake data enumerates the caller's object, including any later changes or lazy
            // evaluation; an empty sequence is accepted.
            this.Clearables             = Clearables            ?? throw new ArgumentNullException(nameof(Clearables));
            this.ProtocolVersion        = ProtocolVersion       ?? throw new ArgumentNullException(nameof(ProtocolVersion));
            this.OtherCertificate       = OtherCertificate      ?? throw new ArgumentNullException(nameof(OtherCertificate));
        }
    }
}

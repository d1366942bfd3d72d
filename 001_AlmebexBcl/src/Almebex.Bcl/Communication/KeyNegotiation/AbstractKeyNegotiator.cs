using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Protocol.FeatureFlags;
using Almebex.Bcl.Utility.Arrays;
using System.Collections.Generic;

namespace Almebex.Bcl.Communication.KeyNegotiation
{
    /// <summary>
    /// Base class for key negotiators. (<see cref="KeyNegotiationInitiator"/> and <see cref="KeyNegotiationListener"/>)
    /// </summary>
    public abstract class AbstractKeyNegotiator : AbstractCommunicationHandler
    {
        /// <summary>
        /// Offered key exchanges as bytes from other side.
        /// </summary>
        protected IEnumerable<byte[]> OfferedKeyExchanges { get; set; }

        /// <summary>
        /// Offered cryptographic algorithms as bytes from other side.
        /// </summary>
        protected IEnumerable<byte[]> OfferedCiphers { get; set; }

        /// <summary>
        /// Creates new instance of a key negotiator.
        /// </summary>
        /// <param name="Context">Communication context with processor and timeouts.</param>
        /// <param name="ArrayFactory">Array factory for packet transfer.</param>
        protected AbstractKeyNegotiator(ICommunicationContext Context, IArrayFactory ArrayFactory) : base(Context, ArrayFactory)
        {
            // Both collections start empty rather than null, so derived negotiators can enumerate
            // them before the other side's offers have been received.
            OfferedKeyExchanges = new List<byte[]>();
            // Same rule as above: an empty list means nothing has been offered yet.
            OfferedCiphers = new List<byte[]>();
        }
    }
}

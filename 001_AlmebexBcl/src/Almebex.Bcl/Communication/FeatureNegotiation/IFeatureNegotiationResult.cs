using System.Collections.Generic;
using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Protocol.FeatureFlags;

namespace Almebex.Bcl.Communication.FeatureNegotiation
{
    /// <summary>
    /// Represents the result of a feature negotiation.
    /// </summary>
    public interface IFeatureNegotiationResult
    {
        /// <summary>
        /// Gets the features that were selected to be negotiated.
        /// </summary>
        IEnumerable<OptionalProcessingFlag> SelectedFeatures { get; }

        /// <summary>
        /// Gets the context of the feature negotiation.
        /// </summary>
        ICommunicationContext Context { get; }
    }
}

using System;
using System.Collections.Generic;
using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Protocol.FeatureFlags;

namespace Almebex.Bcl.Communication.FeatureNegotiation
{
    /// <summary>
    /// Defines the result of a feature negotiation.
    /// </summary>
    public class FeatureNegotiationResult : IFeatureNegotiationResult
    {
        /// <summary>
        /// Gets the features that were choosen to be negotiated.
        /// </summary>
        public IEnumerable<OptionalProcessingFlag> SelectedFeatures { get; }

        /// <summary>
        /// Gets the context of the feature negotiation.
        /// </summary>
        public ICommunicationContext Context { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="FeatureNegotiationResult"/> class.
        /// </summary>
        /// <param name="SelectedFeatures">The features that were selected to be negotiated.</param>
        /// <param name="Context">The context of the feature negotiation.</param>
        public FeatureNegotiationResult(IEnumerable<OptionalProcessingFlag> SelectedFeatures,
            ICommunicationContext Context)
        {
            // Both arguments are required. SelectedFeatures is kept as passed and not enumerated
            // here, so a lazy sequence is evaluated again on every read.
            this.SelectedFeatures = SelectedFeatures ?? throw new ArgumentNullException(nameof(SelectedFeatures));
            this.Context = Context ?? throw new ArgumentNullException(nameof(Context));
        }
    }
}

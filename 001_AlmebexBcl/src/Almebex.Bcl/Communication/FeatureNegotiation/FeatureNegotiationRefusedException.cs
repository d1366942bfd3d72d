using System;
using System.Collections.Generic;

namespace Almebex.Bcl.Communication.FeatureNegotiation
{
    /// <summary>
    /// Represents an <see cref="Exception"/> that is thrown to identify a refusal regarding the feature negotiation.
    /// </summary>
    public class FeatureNegotiationRefusedException : Exception
    {
        /// <summary>
        /// Gets the response supplied by the other end.
        /// </summary>
        public IDictionary<string, byte[]> Response { get; }

        /// <summary>
        /// Gets the offer supplied by the other end.
        /// </summary>
        public IDictionary<string, IEnumerable<byte[]>> Offer { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="FeatureNegotiationRefusedException"/> class.
        /// </summary>
        /// <param name="Response">The response supplied by the other end.</param>
        public FeatureNegotiationRefusedException(IDictionary<string, byte[]> Response)
            : base("Feature negotiation refused by the listening side.")
        {
            // Exactly one of Response and Offer is set, depending on which constructor ran; the
            // other stays null, so callers must check which side the refusal came from.
            this.Response = Response ?? throw new ArgumentNullException(nameof(Response));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FeatureNegotiationRefusedException"/> class.
        /// </summary>
        /// <param name="Offer">The offer supplied by the other end.</param>
        public FeatureNegotiationRefusedException(IDictionary<string, IEnumerable<byte[]>> Offer)
            : base("Feature negotiation refused as some features were not supported.")
        {
            // An offer given here means some offered features were not supported, as opposed to
            // the listening side refusing the response.
            this.Offer = Offer ?? throw new ArgumentNullException(nameof(Offer));
        }
    }
}

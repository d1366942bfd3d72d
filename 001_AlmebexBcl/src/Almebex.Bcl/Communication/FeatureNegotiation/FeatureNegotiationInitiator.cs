using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Dataflow;
using Almebex.Bcl.Protocol;
using Almebex.Bcl.Protocol.Packets;
using Almebex.Bcl.Utility.Arrays;

namespace Almebex.Bcl.Communication.FeatureNegotiation
{
    /// <summary>
    /// This class facilates the feature negotiation.
    /// </summary>
    public class FeatureNegotiationInitiator : AbstractCommunicationHandler
    {
        /// <summary>
        /// The offered features as structured dictionary.
        /// </summary>
        protected IDictionary<string, IEnumerable<byte[]>> PreviouslyOfferedFeatures { get; set; }

        /// <summary>
        /// Creates a new instance of the <see cref="FeatureNegotiationInitiator"/> class.
        /// </summary>
        /// <param name="Context">The communication context.</param>
        /// <param name="ArrayFactory">The array factory.</param>
        /// <exception cref="ArgumentNullException">
        /// If either <paramref name="Context"/> or <paramref name="ArrayFactory"/> is null.
        /// </exception>
        public FeatureNegotiationInitiator(ICommunicationContext Context, IArrayFactory ArrayFactory)
            : base(Context, ArrayFactory)
        { }


        /// <summary>
        /// Sends an offer for conducting feature negotiation as the client.
        /// </summary>
        /// <param name="OfferedFeatures">The offered features.</param>
        /// <returns>A task that represents the operation.</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="OfferedFeatures"/> is null.</exception>
        /// <exception cref="ProtocolException">If a protocol exception occured during the operation.</exception>
        public virtual async Task SendOfferAsync(IDictionary<string, IEnumerable<byte[]>> OfferedFeatures)
        {
            if (OfferedFeatures == null) { throw new ArgumentNullException(nameof(OfferedFeatures)); }

            // Copied so that later changes by the caller to the passed dictionary do not alter
            // what the response is checked against. The copy is shallow: the value sequences are
            // still shared.
            PreviouslyOfferedFeatures = new Dictionary<string, IEnumerable<byte[]>>(OfferedFeatures);

            try
            {
                await Context.Processor.AddItemAsync(new FeatureNegotiationPacket(ArrayFactory)
                    .CreateOffer(PreviouslyOfferedFeatures, Context.OwnStructure)).ConfigureAwait(false);

                if (Logging.Logger.IsInformationLoggingEnabled)
                {
                    Logging.Logger.Log(this, Logging.LogLevel.Information, "Feature negotiation offer sent.", nameof(SendOfferAsync));
                }
            }
            catch (Exception e)
            {
                var d = GatherExceptions(e);
                Logging.Logger.Log(this, Logging.LogLevel.Error, "An error occured during the feature negotiation stage.", d.SourceException, nameof(SendOfferAsync));
                // Throw rethrows the original exception with its stack trace and never returns.
                // The bare throw after it only satisfies the compiler's flow analysis.
                d.Throw();
                throw;
            }
        }

        /// <summary>
        /// Waits for a response containing features agreed upon.
        /// </summary>
        /// <returns>A task that represents the operation.</returns>
        /// <exception cref="ProtocolException">
        /// If the feature negotiation confirmation was not proper,
        /// or if the server accepted features that were not offered.
        /// </exception>
        public virtual async Task<IDictionary<string, byte[]>> ReceiveResponseAsync()
        {
            try
            {
                var featureNegotiationPacket = new FeatureNegotiationPacket(ArrayFactory);
                var packets = await Context.Processor.GetFullPacketAsync(Context.ReceiveTimeout).ConfigureAwait(false);
                var response = featureNegotiationPacket.ParseResponse(packets);

                if (Logging.Logger.IsInformationLoggingEnabled)
                {
                    Logging.Logger.Log(this, Logging.LogLevel.Information, "Feature negotiation answer received.", nameof(ReceiveResponseAsync));
                }

                // Completed before the checks below, so the incoming side is already closed when a
                // validation exception is thrown.
                await Context.Processor.CompleteIncomingPipelineAsync().ConfigureAwait(false);
                if (featureNegotiationPacket.IsResponseAccepted(response))
                {
                    // SendOfferAsync must have run first, since this reads the offer it stored.
                    // Dictionary keys are unique, so equal counts plus every response key being
                    // offered means the two key sets are identical. For example, offering groups A
                    // and B and getting only A back fails on the count.
                    if (response.Count != PreviouslyOfferedFeatures.Count
                        || !response.All(x => PreviouslyOfferedFeatures.ContainsKey(x.Key))
                        )
                    {
                        throw new ProtocolException(
                            "The feature negotiation response did not contain the same group as they were offered.");
                    }

                    // Each accepted value must match, byte for byte, one of the candidates offered
                    // for its group. SequenceEqual compares contents, not array references.
                    if (!response.All(x => PreviouslyOfferedFeatures[x.Key].Any(y => y.SequenceEqual(x.Value))))
                    {
                        throw new ProtocolException(
                            "The feature negotiation response contained a feature that was not offered.");
                    }

                    // The confirmation is queued only after both checks pass, so a response with
                    // unoffered groups or values is never confirmed.
                    await Context.Processor.AddItemAsync(featureNegotiationPacket.CreateConfirmation(Context.OwnStructure))
                    .ConfigureAwait(false);

                    if (Logging.Logger.IsInformationLoggingEnabled)
                    {
                        Logging.Logger.Log(this, Logging.LogLevel.Information, "Feature negotiation confirmation sent.", nameof(ReceiveResponseAsync));
                    }

                    // The outgoing side is completed only after the confirmation has been queued.
                    await Context.Processor.CompleteOutgoingPipelineAsync().ConfigureAwait(false);
                    return response;
                }
                else
                {
                    if (Logging.Logger.IsInformationLoggingEnabled)
                    {
                        Logging.Logger.Log(this, Logging.LogLevel.Information, "Feature negotiation was refused.", nameof(ReceiveResponseAsync));
                    }

                    // On refusal, this side ends its own communication and then waits, up to
                    // EndingTimeout, for the peer to end its side. Only then is the refusal
                    // thrown, carrying the peer's response.
                    await Context.Processor.CompleteOutgoingCommunicationAsync().ConfigureAwait(false);
                    await Context.Processor.WaitForIncomingCommunicationCompletitionAsync(Context.EndingTimeout).ConfigureAwait(false);
                    throw new FeatureNegotiationRefusedException(response);
                }
            }
            catch (Exception e)
            {
                ExceptionDispatchInfo d = GatherExceptions(e);
                Logging.Logger.Log(this, Logging.LogLevel.Error, "An error occured during the feature negotiation stage.", d.SourceException, nameof(ReceiveResponseAsync));
                d.Throw();
                throw;
            }
        }

        /// <summary>
        /// Receives a feature negotiation confirmation, checking that both clients have agreed on the feature set.
        /// </summary>
        /// <returns>A task that represents the operation.</returns>
        public virtual async Task ReceiveConfirmationAsync()
        {
            try
            {
                var featureNegotiationPacket = new FeatureNegotiationPacket(ArrayFactory);
                var packets = await Context.Processor.GetFullPacketAsync(Context.ReceiveTimeout).ConfigureAwait(false);
                // A false result means the received packets did not form a proper confirmation. It
                // is turned into a ProtocolException, like any other failure here.
                if (!featureNegotiationPacket.ParseConfirmation(packets))
                {
                    throw new ProtocolException("Feature negotiation was not confirmed properly.");
                }

                if (Logging.Logger.IsInformationLoggingEnabled)
                {
                    Logging.Logger.Log(this, Logging.LogLevel.Information, "Feature negotiation confirmation received.", nameof(ReceiveConfirmationAsync));
                }
            }
            catch (Exception e)
            {
                ExceptionDispatchInfo d = GatherExceptions(e);
                Logging.Logger.Log(this, Logging.LogLevel.Error, "An error occured during the feature negotiation stage.", d.SourceException, nameof(ReceiveConfirmationAsync));
                d.Throw();
                throw;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Dataflow;
using Almebex.Bcl.Logging;
using Almebex.Bcl.Protocol.Packets;
using Almebex.Bcl.Utility.Arrays;
using static Almebex.Bcl.Logging.Logger;

namespace Almebex.Bcl.Communication.FeatureNegotiation
{
    /// <summary>
    /// Represents a <see cref="AbstractCommunicationHandler"/> that focuses on the communicator that listens for
    /// another communicator to initiate a communication.
    /// </summary>
    public class FeatureNegotiationListener : AbstractCommunicationHandler
    {
        /// <summary>
        /// Gets the offered features.
        /// </summary>
        protected IDictionary<string, IEnumerable<byte[]>> OfferedFeatures { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="FeatureNegotiationListener"/> class.
        /// </summary>
        /// <param name="Context">The context of the communication.</param>
        /// <param name="ArrayFactory">The array factory used to create arrays.</param>
        public FeatureNegotiationListener(ICommunicationContext Context, IArrayFactory ArrayFactory)
            : base(Context, ArrayFactory)
        {}

        /// <summary>
        /// Asynchronously receives an offer from the initiating communicator.
        /// </summary>
        /// <returns>The offer.</returns>
        /// <exception cref="T:Almebex.Bcl.Protocol.ProtocolException">Thrown when the packet was corrupted or
        /// malformed.</exception>
        /// <exception cref="T:Almebex.Bcl.Dataflow.CommunicationInterruptionDuringProcessingException">Thrown when the
        /// communication ended prematurely.</exception>
        /// <exception cref="T:Almebex.Bcl.Dataflow.CommunicationTimeoutException">Thrown when the communication timed
        /// out.</exception>
        public virtual async Task<IDictionary<string, IEnumerable<byte[]>>> ReceiveOfferAsync()
        {
            try
            {
                // Receive feature negotiation.
                FeatureNegotiationPacket Packet = new FeatureNegotiationPacket(ArrayFactory);
                IEnumerable<IRawPacket> NegotiationPacket = await
                    Context.Processor.GetFullPacketAsync(Context.ReceiveTimeout).ConfigureAwait(false);

                // OfferedFeatures is replaced only after parsing succeeds; if ParseOffer throws,
                // any earlier value stays in place.
                OfferedFeatures = Packet.ParseOffer(NegotiationPacket);

                if (IsInformationLoggingEnabled)
                    Log(this, LogLevel.Information, "Feature negotiation offer received.");

                // A copy is returned so callers adding or removing keys cannot change
                // OfferedFeatures, which SendRefusalAsync and SendResponseAsync read later; the
                // value sequences themselves are shared.
                return new Dictionary<string, IEnumerable<byte[]>>(OfferedFeatures);
            }
            catch (Exception E)
            {
                var ExceptionInfo = GatherExceptions(E);
                Log(this, LogLevel.Error, "An error occured during the feature negotiation stage.",
                    ExceptionInfo.SourceException);
                // The plain rethrow keeps the catch block from finishing normally should Throw()
                // return; here it also stands in for the missing return value.
                ExceptionInfo.Throw();
                throw;
            }
        }

        /// <summary>
        /// Asynchronously sends a refusal in response to a previously received offer.
        /// </summary>
        public virtual async Task SendRefusalAsync()
        {
            // OfferedFeatures is set only by ReceiveOfferAsync, so that call must have completed
            // first. With an empty offer the refusal carries no feature names; otherwise it lists
            // every offered group name.
            try
            {
                // Send refusal.
                if (OfferedFeatures.Count == 0)
                    await
                        Context.Processor.AddItemAsync(
                            new FeatureNegotiationPacket(ArrayFactory).CreateRefusal(Context.OwnStructure))
                            .ConfigureAwait(false);
                else
                    await
                        Context.Processor.AddItemAsync(
                            new FeatureNegotiationPacket(ArrayFactory).CreateRefusal(
                                OfferedFeatures.Select(x => x.Key), Context.OwnStructure)).ConfigureAwait(false);

                if (IsInformationLoggingEnabled)
                    Log(this, LogLevel.Information, "Feature negotiation refusal sent.");

                // Outgoing communication is completed before waiting on the incoming side, and
                // that wait is bounded by SendTimeout.
                await Context.Processor.CompleteOutgoingCommunicationAsync().ConfigureAwait(false);
                await Context.Processor.WaitForIncomingCommunicationCompletitionAsync(Context.SendTimeout).ConfigureAwait(false);
            }
            catch (Exception E)
            {
                var ExceptionInfo = GatherExceptions(E);
                Log(this, LogLevel.Error, "An error occured during the feature negotiation stage.",
                    ExceptionInfo.SourceException);
                ExceptionInfo.Throw();
                throw;
            }
        }

        /// <summary>
        /// Asynchronously sends a response to the initiating communicator to respond in a feature negotiation step.
        /// </summary>
        /// <param name="ChoosenFeatures">The features that were chosen to be negotiated.</param>
        /// <exception cref="T:System.ArgumentException">Thrown when the features were not a subset of the offered
        /// features.</exception>
        /// <exception cref="T:Almebex.Bcl.Protocol.ProtocolException">Thrown when the packet was corrupted or
        /// malformed.</exception>
        /// <exception cref="T:Almebex.Bcl.Dataflow.CommunicationInterruptionDuringProcessingException">Thrown when the
        /// communication ended prematurely.</exception>
        /// <exception cref="T:Almebex.Bcl.Dataflow.CommunicationTimeoutException">Thrown when the communication timed
        /// out.</exception>
        public virtual async Task SendResponseAsync(IDictionary<string, byte[]> ChoosenFeatures)
        {
            // Keys are unique, so equal counts plus every chosen key being offered means the key
            // sets match exactly. Example: offered {A, B} and chosen {A} fails on count.
            if (ChoosenFeatures.Count != OfferedFeatures.Count ||
                !ChoosenFeatures.All(x => OfferedFeatures.ContainsKey(x.Key)))
                throw new ArgumentException(
                    "The feature negotiation response did not contain the same group as they were offered.",
                    nameof(ChoosenFeatures));
            // Each chosen value must equal, byte by byte, one of the options offered for its
            // group; SequenceEqual compares content, not array identity. These checks run outside
            // the try, so a bad argument is thrown without the error log.
            if (!ChoosenFeatures.All(x => OfferedFeatures[x.Key].Any(y => y.SequenceEqual(x.Value))))
                throw new ArgumentException(
                    "The feature negotiation response contained a feature that was not offered.",
                    nameof(ChoosenFeatures));

            try
            {
                // Send response.
                FeatureNegotiationPacket FeatureNegotiation = new FeatureNegotiationPacket(ArrayFactory);
                await
                    Context.Processor.AddItemAsync(FeatureNegotiation.CreateResponse(ChoosenFeatures, Context.OwnStructure))
                        .ConfigureAwait(false);

                if (IsInformationLoggingEnabled)
                    Log(this, LogLevel.Information, "Feature negotiation answer sent.");

                // Confirm proper negotiation.
                await Context.Processor.CompleteOutgoingPipelineAsync().ConfigureAwait(false);
                IEnumerable<IRawPacket> ConfirmationPacket = await
                    Context.Processor.GetFullPacketAsync(Context.ReceiveTimeout).ConfigureAwait(false);

                // A packet that parses but does not confirm is turned into a ProtocolException,
                // which the catch below logs and rethrows.
                if (!FeatureNegotiation.ParseConfirmation(ConfirmationPacket))
                    throw new Protocol.ProtocolException("Feature negotiation was not confirmed properly.");

                if (IsInformationLoggingEnabled)
                    Log(this, LogLevel.Information, "Feature negotiation confirmation received.");

                // The incoming pipeline is completed only after the confirmation has been parsed,
                // so a failed confirmation leaves it open.
                await Context.Processor.CompleteIncomingPipelineAsync().ConfigureAwait(false);
            }
            catch (Exception E)
            {
                var ExceptionInfo = GatherExceptions(E);
                Log(this, LogLevel.Error, "An error occured during the feature negotiation stage.",
                    ExceptionInfo.SourceException);
                ExceptionInfo.Throw();
                throw;
            }
        }

        /// <summary>
        /// Asynchronously confirms the feature negotiation as being successful.
        /// </summary>
        public virtual async Task SendConfirmationAsync()
        {
            try
            {
                // Only the confirmation is queued here; no pipeline is completed and nothing is
                // awaited from the other end.
                await
                    Context.Processor.AddItemAsync(
                        new FeatureNegotiationPacket(ArrayFactory).CreateConfirmation(Context.OwnStructure)).ConfigureAwait(false);

                if (IsInformationLoggingEnabled)
                    Log(this, LogLevel.Information, "Feature negotiation confirmation sent.");
            }
            catch (Exception E)
            {
                var ExceptionInfo = GatherExceptions(E);
                Log(this, LogLevel.Error, "An error occured during the feature negotiation stage.",
                    ExceptionInfo.SourceException);
                ExceptionInfo.Throw();
                throw;
            }
        }
    }
}

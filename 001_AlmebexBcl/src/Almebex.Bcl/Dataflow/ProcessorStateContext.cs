/*
 * Bundles the blocks that make up a processor's send and receive paths: the IArray sender and
 * receiver, the serialiser pair, optional cipher and pre-processing elements, and four lists of
 * extra elements. The constructor stores each argument once into a get-only property, so an
 * instance never changes after it is built, and it links nothing itself.
 */
using System.Collections.Generic;
using Almebex.Bcl.Dataflow.Pipeline;
using Almebex.Bcl.Utility.Arrays;

namespace Almebex.Bcl.Dataflow
{
    public class ProcessorStateContext<T>
    {
        public IPipelineConsumerProducer<T,T> OutgoingPreProcessor { get; }

        public ICommandProcessor<T,T> AsyncProcessor { get; }

        public IPipelineProducer<IArray> Receiver { get; }

        public IPipelineConsumer<IArray> Sender { get; }

        /// <summary>
        /// Converts T items into the IArray type that Sender consumes, while DeSerialiser turns
        /// IArray items, the type Receiver produces, back into T.
        /// </summary>
        public IPipelineConsumerProducer<T,IArray> Serialiser { get; }

        public IPipelineConsumerProducer<IArray,T> DeSerialiser { get; }

        public IPipelineConsumerProducer<T,T> OutgoingCipher { get; }

        public IPipelineConsumerProducer<T,T> IncomingCipher { get; }

        public IEnumerable<IPipelineConsumerProducer<T,T>> OutgoingPreElements { get; }

        public IEnumerable<IPipelineConsumerProducer<T,T>> OutgoingPostElements { get; }

        public IEnumerable<IPipelineConsumerProducer<T,T>> IncomingPreElements { get; }

        public IEnumerable<IPipelineConsumerProducer<T,T>> IncomingPostElements { get; }

        public ProcessorStateContext(
            IPipelineConsumer<IArray> Sender,
            IPipelineProducer<IArray> Receiver,
            IPipelineConsumerProducer<T,IArray> Serialiser,
            IPipelineConsumerProducer<IArray,T> DeSerialiser,
            IPipelineConsumerProducer<T,T> OutgoingPreProcessor,
            ICommandProcessor<T,T> AsyncProcessor,
            IPipelineConsumerProducer<T,T> OutgoingCipher,
            IPipelineConsumerProducer<T,T> IncomingCipher,
            IEnumerable<IPipelineConsumerProducer<T,T>> OutgoingPreElements,
            IEnumerable<IPipelineConsumerProducer<T,T>> OutgoingPostElements,
            IEnumerable<IPipelineConsumerProducer<T,T>> IncomingPreElements,
            IEnumerable<IPipelineConsumerProducer<T,T>> IncomingPostElements
            )
        {
            // These four are required: a null throws ArgumentNullException before any later
            // property is set.
            this.Sender = Sender ?? throw new System.ArgumentNullException(nameof(Sender));
            this.Receiver = Receiver ?? throw new System.ArgumentNullException(nameof(Receiver));
            this.Serialiser = Serialiser ?? throw new System.ArgumentNullException(nameof(Serialiser));
            this.DeSerialiser = DeSerialiser ?? throw new System.ArgumentNullException(nameof(DeSerialiser));

            // Stored without a check and may be null, so code reading these properties must allow
            // for that.
            this.OutgoingPreProcessor = OutgoingPreProcessor;
            this.AsyncProcessor = AsyncProcessor;
            this.OutgoingCipher = OutgoingCipher;
            this.IncomingCipher = IncomingCipher;

            // Also unchecked and kept by reference, so a lazy sequence is evaluated again each
            // time a reader enumerates it.
            this.OutgoingPreElements = OutgoingPreElements;
            this.OutgoingPostElements = OutgoingPostElements;
            this.IncomingPreElements = IncomingPreElements;
            this.IncomingPostElements = IncomingPostElements;
        }
    }
}

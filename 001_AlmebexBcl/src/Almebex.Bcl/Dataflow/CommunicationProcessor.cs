using Almebex.Bcl.Dataflow.Pipeline;
using Almebex.Bcl.Logging;
using Almebex.Bcl.Utility.Arrays;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace Almebex.Bcl.Dataflow
{
    /// <summary>
    /// Implements <see cref="ICommunicationProcessor{T}"/> by providing handling for a sending pipeline and a receiving pipeline.
    /// The sending pipeline serialises the element type and sends them out and the receiving pipeline receives data, deserialises it and outputs the element type.
    /// Both pipelines contain additional optional parts for cipher operation that is used for incoming and outgoing serialisation and deserialisation.
    /// The processor fully implements a communication endpoint protocol that can be extended on both the outgoing and incoming pipelines for custom processing as well.
    /// </summary>
    /// <typeparam name="T">The element type.</typeparam>
    public class CommunicationProcessor<T> : ICommunicationProcessor<T>
    {
        /// <summary>
        /// Creates a new CommunicationProcessor from the state of an already existing one with new ciphers.
        /// </summary>
        /// <param name="PreviousProcessor">The previous communicationprocessor.</param>
        /// <param name="Serialiser">The new serialiser.</param>
        /// <param name="DeSerialiser">The new deserialiser.</param>
        /// <param name="OutgoingCipher">The new outgoing cipher processor.</param>
        /// <param name="IncomingCipher">The new incoming cipher processor.</param>
        /// <param name="OutgoingPreProcessor">The new outgoing preprocessor.</param>
        /// <returns>A new CommunicationProcessor.</returns>
        public static CommunicationProcessor<T> RecreateProcessorWithCiphers(ICommunicationProcessor<T> PreviousProcessor,
            IPipelineConsumerProducer<T, IArray> Serialiser, IPipelineConsumerProducer<IArray, T> DeSerialiser,
            IPipelineConsumerProducer<T, T> OutgoingCipher, IPipelineConsumerProducer<T, T> IncomingCipher,
            IPipelineConsumerProducer<T, T> OutgoingPreProcessor)
        {
            if (PreviousProcessor == null)
            {
                throw new ArgumentNullException(nameof(PreviousProcessor));
            }
            if (Serialiser == null)
            {
                throw new ArgumentNullException(nameof(Serialiser));
            }
            if (DeSerialiser == null)
            {
                throw new ArgumentNullException(nameof(DeSerialiser));
            }
            if (OutgoingCipher == null)
            {
                throw new ArgumentNullException(nameof(OutgoingCipher));
            }
            if (IncomingCipher == null)
            {
                throw new ArgumentNullException(nameof(IncomingCipher));
            }
            if (OutgoingPreProcessor == null)
            {
                throw new ArgumentNullException(nameof(OutgoingPreProcessor));
            }
            // Disconnect must come first because GetContext throws until the processor is
            // disconnected.
            PreviousProcessor.Disconnect();
            ProcessorStateContext<T> Context = PreviousProcessor.GetContext();
            // The old serialiser, deserialiser and ciphers are completed because new ones replace
            // them. Sender and Receiver are handed to the new processor unchanged, so the
            // underlying connection carries on across the rebuild.
            Context.Serialiser.Complete();
            Context.DeSerialiser.Complete();
            Context.OutgoingCipher?.Complete();
            Context.IncomingCipher?.Complete();
            if (Context.OutgoingPreElements != null)
            {
                foreach (IPipelineConsumerProducer<T, T> Pipeline in Context.OutgoingPreElements)
                {
                    Pipeline.Complete();
                }
            }
            // The OutgoingPreProcessor argument replaces the old one. Every other stage except
            // Sender and Receiver is built by calling Recreate on the old stage. The Select calls
            // are deferred, so Recreate runs when the constructor enumerates these sequences, not
            // here.
            return new CommunicationProcessor<T>(OutgoingPreProcessor, Context.OutgoingPreElements?.Select(x => x.Recreate()), OutgoingCipher, Context.OutgoingPostElements?.Select(x => x.Recreate()), Serialiser, Context.Sender, Context.Receiver, DeSerialiser, Context.IncomingPreElements?.Select(x => x.Recreate()), IncomingCipher, Context.IncomingPostElements?.Select(x => x.Recreate()), Context.AsyncProcessor?.Recreate());
        }

        /// <summary>
        /// Creates a new CommunicationProcessor from the state of an already existing one with new ciphers.
        /// </summary>
        /// <param name="PreviousProcessor">The previous communicationprocessor.</param>
        /// <param name="Serialiser">The new serialiser.</param>
        /// <param name="DeSerialiser">The new deserialiser.</param>
        /// <param name="OutgoingCipher">The new outgoing cipher processor.</param>
        /// <param name="IncomingCipher">The new incoming cipher processor.</param>
        /// <returns>A new CommunicationProcessor.</returns>
        public static CommunicationProcessor<T> RecreateProcessorWithCiphers(ICommunicationProcessor<T> PreviousProcessor,
            IPipelineConsumerProducer<T, IArray> Serialiser, IPipelineConsumerProducer<IArray, T> DeSerialiser,
            IPipelineConsumerProducer<T, T> OutgoingCipher, IPipelineConsumerProducer<T, T> IncomingCipher)
        {
            if (PreviousProcessor == null)
            {
                throw new ArgumentNullException(nameof(PreviousProcessor));
            }
            if (Serialiser == null)
            {
                throw new ArgumentNullException(nameof(Serialiser));
            }
            if (DeSerialiser == null)
            {
                throw new ArgumentNullException(nameof(DeSerialiser));
            }
            if (OutgoingCipher == null)
            {
                throw new ArgumentNullException(nameof(OutgoingCipher));
            }
            if (IncomingCipher == null)
            {
                throw new ArgumentNullException(nameof(IncomingCipher));
            }
            PreviousProcessor.Disconnect();
            ProcessorStateContext<T> Context = PreviousProcessor.GetContext();
            Context.Serialiser.Complete();
            Context.DeSerialiser.Complete();
            Context.OutgoingCipher?.Complete();
            Context.IncomingCipher?.Complete();
            if (Context.OutgoingPreElements != null)
            {
                foreach (IPipelineConsumerProducer<T, T> Pipeline in Context.OutgoingPreElements)
                {
                    Pipeline.Complete();
                }
            }
            // Same as the overload above, except that the existing outgoing pre-processor is
            // recreated instead of replaced.
            return new CommunicationProcessor<T>(Context.OutgoingPreProcessor?.Recreate(), Context.OutgoingPreElements?.Select(x => x.Recreate()), OutgoingCipher, Context.OutgoingPostElements?.Select(x => x.Recreate()), Serialiser, Context.Sender, Context.Receiver, DeSerialiser, Context.IncomingPreElements?.Select(x => x.Recreate()), IncomingCipher, Context.IncomingPostElements?.Select(x => x.Recreate()), Context.AsyncProcessor?.Recreate());
        }

        /// <summary>
        /// Creates a new CommunicationProcessor from the state of an already existing one without new ciphers.
        /// </summary>
        /// <param name="PreviousProcessor">The previous communicationprocessor.</param>
        /// <param name="Serialiser">The new serialiser.</param>
        /// <param name="DeSerialiser">The new deserialiser.</param>
        /// <returns>A new CommunicationProcessor.</returns>
        public static CommunicationProcessor<T> RecreateProcessorWithoutCiphers(ICommunicationProcessor<T> PreviousProcessor,
            IPipelineConsumerProducer<T, IArray> Serialiser, IPipelineConsumerProducer<IArray, T> DeSerialiser)
        {
            if (PreviousProcessor == null)
            {
                throw new ArgumentNullException(nameof(PreviousProcessor));
            }
            if (Serialiser == null)
            {
                throw new ArgumentNullException(nameof(Serialiser));
            }
            if (DeSerialiser == null)
            {
                throw new ArgumentNullException(nameof(DeSerialiser));
            }
            PreviousProcessor.Disconnect();
            ProcessorStateContext<T> Context = PreviousProcessor.GetContext();
            Context.Serialiser.Complete();
            Context.DeSerialiser.Complete();
            Context.OutgoingCipher?.Complete();
            Context.IncomingCipher?.Complete();
            // Passing null ciphers leaves the cipher stages out of both chains entirely. The old
            // ciphers are completed, but the extension elements are recreated without being
            // completed first.
            return new CommunicationProcessor<T>(Context.OutgoingPreProcessor?.Recreate(), Context.OutgoingPreElements?.Select(x => x.Recreate()), null, Context.OutgoingPostElements?.Select(x => x.Recreate()), Serialiser, Context.Sender, Context.Receiver, DeSerialiser, Context.IncomingPreElements?.Select(x => x.Recreate()), null, Context.IncomingPostElements?.Select(x => x.Recreate()), Context.AsyncProcessor?.Recreate());
        }

        /// <summary>
        /// Creates a new CommunicationProcessor from the state of an already existing one with a new incoming processor.
        /// </summary>
        /// <param name="PreviousProcessor">The previous communicationprocessor.</param>
        /// <param name="AsyncProcessor">The new incoming processor.</param>
        /// <returns>A new CommunicationProcessor.</returns>
        public static CommunicationProcessor<T> RecreateProcessorWithIncomingProcessor(ICommunicationProcessor<T> PreviousProcessor,
            ICommandProcessor<T, T> AsyncProcessor)
        {
            if (PreviousProcessor == null)
            {
                throw new ArgumentNullException(nameof(PreviousProcessor));
            }
            if (AsyncProcessor == null)
            {
                throw new ArgumentNullException(nameof(AsyncProcessor));
            }
            PreviousProcessor.Disconnect();
            ProcessorStateContext<T> Context = PreviousProcessor.GetContext();
            // Nothing is completed before recreation here. Every stage except Sender and Receiver
            // is recreated as it stands, and only the last incoming stage is replaced by
            // AsyncProcessor.
            return new CommunicationProcessor<T>(Context.OutgoingPreProcessor?.Recreate(), Context.OutgoingPreElements?.Select(x => x.Recreate()), Context.OutgoingCipher?.Recreate(), Context.OutgoingPostElements?.Select(x => x.Recreate()), Context.Serialiser.Recreate(), Context.Sender, Context.Receiver, Context.DeSerialiser.Recreate(), Context.IncomingPreElements?.Select(x => x.Recreate()), Context.IncomingCipher?.Recreate(), Context.IncomingPostElements?.Select(x => x.Recreate()), AsyncProcessor);
        }

        /// <summary>
        /// Creates a new CommunicationProcessor from the state of an already existing one with additional elements.
        /// </summary>
        /// <param name="PreviousProcessor">The previous communicationprocessor.</param>
        /// <param name="NewElements">Additional element pipelines at the task positions.</param>
        /// <param name="Override">If true overrides old values as opposed to augmenting old values.</param>
        /// <returns>A new CommunicationProcessor.</returns>
        public static CommunicationProcessor<T> RecreateProcessorWithAdditionalElements(ICommunicationProcessor<T> PreviousProcessor,
            IDictionary<ProcessorPosition, IEnumerable<IPipelineConsumerProducer<T, T>>> NewElements, bool Override)
        {
            if (PreviousProcessor == null)
            {
                throw new ArgumentNullException(nameof(PreviousProcessor));
            }
            if (NewElements == null)
            {
                throw new ArgumentNullException(nameof(NewElements));
            }
            PreviousProcessor.Disconnect();
            ProcessorStateContext<T> Context = PreviousProcessor.GetContext();
            IEnumerable<IPipelineConsumerProducer<T, T>> OutgoingPrePipelines = Context.OutgoingPreElements;
            IEnumerable<IPipelineConsumerProducer<T, T>> OutgoingPostPipelines = Context.OutgoingPostElements;
            IEnumerable<IPipelineConsumerProducer<T, T>> IncomingPrePipelines = Context.IncomingPreElements;
            IEnumerable<IPipelineConsumerProducer<T, T>> IncomingPostPipelines = Context.IncomingPostElements;
            // All four extension lists are completed because each one is rebuilt below, whether or
            // not NewElements names its position.
            if (OutgoingPrePipelines != null)
            {
                foreach (IPipelineConsumerProducer<T, T> Pipeline in OutgoingPrePipelines)
                {
                    Pipeline.Complete();
                }
            }
            if (OutgoingPostPipelines != null)
            {
                foreach (IPipelineConsumerProducer<T, T> Pipeline in OutgoingPostPipelines)
                {
                    Pipeline.Complete();
                }
            }
            if (IncomingPrePipelines != null)
            {
                foreach (IPipelineConsumerProducer<T, T> Pipeline in IncomingPrePipelines)
                {
                    Pipeline.Complete();
                }
            }
            if (IncomingPostPipelines != null)
            {
                foreach (IPipelineConsumerProducer<T, T> Pipeline in IncomingPostPipelines)
                {
                    Pipeline.Complete();
                }
            }
            // ToList makes each Recreate run exactly once here, so the same fresh instances are
            // both linked by the constructor and stored in the new context. A deferred Select
            // would create new instances every time the sequence is enumerated.
            OutgoingPrePipelines = OutgoingPrePipelines?.Select(x => x.Recreate()).ToList();
            OutgoingPostPipelines = OutgoingPostPipelines?.Select(x => x.Recreate()).ToList();
            IncomingPrePipelines = IncomingPrePipelines?.Select(x => x.Recreate()).ToList();
            IncomingPostPipelines = IncomingPostPipelines?.Select(x => x.Recreate()).ToList();
            // Positions that are not keys in NewElements keep their recreated elements. A key
            // outside the four handled positions is ignored.
            foreach (KeyValuePair<ProcessorPosition, IEnumerable<IPipelineConsumerProducer<T, T>>> Kvp in NewElements)
            {
                switch (Kvp.Key)
                {
                    case ProcessorPosition.OutgoingPre:
                        // With Override, or when this position had no elements, the given sequence
                        // is used as is and is not copied. Otherwise the new elements are appended
                        // after the recreated ones, so they run later in that segment. A null
                        // value with Override leaves the position empty. A null value without
                        // Override makes AddRange throw ArgumentNullException.
                        if (OutgoingPrePipelines == null || Override)
                        {
                            OutgoingPrePipelines = Kvp.Value;
                        }
                        else
                        {
                            List<IPipelineConsumerProducer<T, T>> Pipelines = OutgoingPrePipelines.ToList();
                            Pipelines.AddRange(Kvp.Value);
                            OutgoingPrePipelines = Pipelines;
                        }
                        break;
                    case ProcessorPosition.OutgoingPost:
                        if (OutgoingPostPipelines == null || Override)
                        {
                            OutgoingPostPipelines = Kvp.Value;
                        }
                        else
                        {
                            List<IPipelineConsumerProducer<T, T>> Pipelines = OutgoingPostPipelines.ToList();
                            Pipelines.AddRange(Kvp.Value);
                            OutgoingPostPipelines = Pipelines;
                        }
                        break;
                    case ProcessorPosition.IncomingPre:
                        if (IncomingPrePipelines == null || Override)
                        {
                            IncomingPrePipelines = Kvp.Value;
                        }
                        else
                        {
                            List<IPipelineConsumerProducer<T, T>> Pipelines = IncomingPrePipelines.ToList();
                            Pipelines.AddRange(Kvp.Value);
                            IncomingPrePipelines = Pipelines;
                        }
                        break;
                    case ProcessorPosition.IncomingPost:
                        if (IncomingPostPipelines == null || Override)
                        {
                            IncomingPostPipelines = Kvp.Value;
                        }
                        else
                        {
                            List<IPipelineConsumerProducer<T, T>> Pipelines = IncomingPostPipelines.ToList();
                            Pipelines.AddRange(Kvp.Value);
                            IncomingPostPipelines = Pipelines;
                        }
                        break;
                }
            }
            // The pre-processor, ciphers, serialiser, deserialiser and AsyncProcessor are
            // recreated unchanged. Only the extension lists differ from the previous processor.
            return new CommunicationProcessor<T>(Context.OutgoingPreProcessor?.Recreate(), OutgoingPrePipelines, Context.OutgoingCipher?.Recreate(), OutgoingPostPipelines, Context.Serialiser.Recreate(), Context.Sender, Context.Receiver, Context.DeSerialiser.Recreate(), IncomingPrePipelines, Context.IncomingCipher?.Recreate(), IncomingPostPipelines, Context.AsyncProcessor?.Recreate());
        }

        /// <summary>
        /// True if the communicationprocessor has been disconnected.
        /// </summary>
        public bool IsDisconnected { get; private set; }

        /// <summary>
        /// The context of this communicationprocessor.
        /// </summary>
        protected ProcessorStateContext<T> Context { get; }

        /// <summary>
        /// The outgoing pipeline elements.
        /// </summary>
        protected List<IPipelineConsumerProducer<T, T>> OutgoingElements { get; }

        /// <summary>
        /// The incoming pipeline elements.
        /// </summary>
        protected List<IPipelineConsumerProducer<T, T>> IncomingElements { get; }

        /// <summary>
        /// The output of the incoming pipeline.
        /// </summary>
        protected IPipelineProducer<T> IncomingOutput { get; }

        /// <summary>
        /// The input of the outgoing pipeline.
        /// </summary>
        protected IPipelineConsumer<T> OutgoingInput { get; }

        /// <summary>
        /// Creates a new communicationprocessor.
        /// </summary>
        /// <param name="Sender">The outgoing communication pipeline.</param>
        /// <param name="Receiver">The incoming communication pipeline.</param>
        /// <param name="Serialiser">The outgoing serialiser pipeline.</param>
        /// <param name="DeSerialiser">The incoming deserialiser pipeline.</param>
        public CommunicationProcessor(IPipelineConsumer<IArray> Sender, IPipelineProducer<IArray> Receiver, IPipelineConsumerProducer<T, IArray> Serialiser, IPipelineConsumerProducer<IArray, T> DeSerialiser) : this(null, null, null, null, Serialiser, Sender, Receiver, DeSerialiser, null, null, null, null) { }

        /// <summary>
        /// Creates a new communicationprocessor.
        /// </summary>
        /// <param name="OutgoingPreProcessor">The outgoing preprocessor pipeline.</param>
        /// <param name="OutgoingPreElements">The outgoing extension pipelines before cipher.</param>
        /// <param name="OutgoingCipher">The cipher pipeline.</param>
        /// <param name="OutgoingPostElements">The outgoing extension pipelines after cipher.</param>
        /// <param name="Serialiser">The outgoing serialiser pipeline.</param>
        /// <param name="Sender">The outgoing communication pipeline.</param>
        /// <param name="Receiver">The incoming communication pipeline.</param>
        /// <param name="DeSerialiser">The incoming deserialiser pipeline.</param>
        /// <param name="IncomingPreElements">The incoming extension pipelines before cipher.</param>
        /// <param name="IncomingCipher">The incoming cipher pipeline.</param>
        /// <param name="IncomingPostElements">The incoming extension pipelines after cipher.</param>
        /// <param name="AsyncProcessor">The outermost incoming pipeline.</param>
        public CommunicationProcessor(IPipelineConsumerProducer<T, T> OutgoingPreProcessor,
            IEnumerable<IPipelineConsumerProducer<T, T>> OutgoingPreElements,
            IPipelineConsumerProducer<T, T> OutgoingCipher,
            IEnumerable<IPipelineConsumerProducer<T, T>> OutgoingPostElements,
            IPipelineConsumerProducer<T, IArray> Serialiser,
            IPipelineConsumer<IArray> Sender, IPipelineProducer<IArray> Receiver,
            IPipelineConsumerProducer<IArray, T> DeSerialiser,
            IEnumerable<IPipelineConsumerProducer<T, T>> IncomingPreElements,
            IPipelineConsumerProducer<T, T> IncomingCipher,
            IEnumerable<IPipelineConsumerProducer<T, T>> IncomingPostElements,
            ICommandProcessor<T, T> AsyncProcessor)
        {
            // Sender, Receiver, Serialiser and DeSerialiser are dereferenced below without checks,
            // so they must not be null. Every other part may be null and is then simply left out
            // of the chain. The context keeps the arguments exactly as passed, and the recreation
            // methods read them back from it.
            Context = new ProcessorStateContext<T>(Sender, Receiver, Serialiser, DeSerialiser, OutgoingPreProcessor, AsyncProcessor, OutgoingCipher, IncomingCipher, OutgoingPreElements, OutgoingPostElements, IncomingPreElements, IncomingPostElements);
            if (Logger.IsInformationLoggingEnabled)
            {
                Logger.Log(this, LogLevel.Information, "Assembling CommunicationProcessor.");
            }
            IsDisconnected = false;
            // Outgoing order is pre-processor, pre elements, cipher, post elements, then
            // serialiser and sender. Incoming order is receiver, deserialiser, pre elements,
            // cipher, post elements, and AsyncProcessor last. For example, a pre-processor, two
            // pre elements and a cipher give OutgoingElements = [pre, e1, e2, cipher]:
            // OutgoingInput is pre, and cipher links into the serialiser.
            OutgoingElements = new List<IPipelineConsumerProducer<T, T>>();
            IncomingElements = new List<IPipelineConsumerProducer<T, T>>();
            if (OutgoingPreProcessor != null)
            {
                if (Logger.IsInformationLoggingEnabled)
                {
                    Logger.Log(this, LogLevel.Information, "Added OutgoingPreProcessor.");
                }
                OutgoingElements.Add(OutgoingPreProcessor);
            }
            if (OutgoingPreElements != null)
            {
                if (Logger.IsInformationLoggingEnabled)
                {
                    Logger.Log(this, LogLevel.Information, "Added " + OutgoingPreElements.Count() + " OutgoingPreElements.");
                }
                OutgoingElements.AddRange(OutgoingPreElements);
            }
            if (OutgoingCipher != null)
            {
                if (Logger.IsInformationLoggingEnabled)
                {
                    Logger.Log(this, LogLevel.Information, "Added OutgoingCipher.");
                }
                OutgoingElements.Add(OutgoingCipher);
            }
            if (OutgoingPostElements != null)
            {
                if (Logger.IsInformationLoggingEnabled)
                {
                    Logger.Log(this, LogLevel.Information, "Added " + OutgoingPostElements.Count() + " OutgoingPostElements.");
                }
                OutgoingElements.AddRange(OutgoingPostElements);
            }
            if (IncomingPreElements != null)
            {
                if (Logger.IsInformationLoggingEnabled)
                {
                    Logger.Log(this, LogLevel.Information, "Added " + IncomingPreElements.Count() + " IncomingPreElements.");
                }
                IncomingElements.AddRange(IncomingPreElements);
            }
            if (IncomingCipher != null)
            {
                if (Logger.IsInformationLoggingEnabled)
                {
                    Logger.Log(this, LogLevel.Information, "Added IncomingCipher.");
                }
                IncomingElements.Add(IncomingCipher);
            }
            if (IncomingPostElements != null)
            {
                if (Logger.IsInformationLoggingEnabled)
                {
                    Logger.Log(this, LogLevel.Information, "Added " + IncomingPostElements.Count() + " IncomingPostElements.");
                }
                IncomingElements.AddRange(IncomingPostElements);
            }
            if (AsyncProcessor != null)
            {
                if (Logger.IsInformationLoggingEnabled)
                {
                    Logger.Log(this, LogLevel.Information, "Added AsyncProcessor.");
                }
                IncomingElements.Add(AsyncProcessor);
            }
            Receiver.LinkTo(DeSerialiser);
            DeSerialiser.NotifyFault(Receiver);
            Serialiser.LinkTo(Sender, false);
            Sender.NotifyFault(Serialiser);
            // A fault on either the serialiser or the deserialiser is forwarded to the other, so a
            // failure in one direction also takes down the other direction.
            Serialiser.Faulted += (object _, Exception exception) =>
            {
                DeSerialiser.Fault(exception);
            };
            DeSerialiser.Faulted += (object _, Exception exception) =>
            {
                Serialiser.Fault(exception);
            };
            // With no incoming elements, callers read straight from the deserialiser.
            if (IncomingElements.Count == 0)
            {
                IncomingOutput = DeSerialiser;
            }
            else
            {
                IncomingOutput = IncomingElements.Last();
                // The first element is registered with the deserialiser here because the loop
                // below only registers elements from index 1 onwards.
                IncomingElements[0].NotifyFault(DeSerialiser);
                DeSerialiser.LinkTo(IncomingElements[0]);
                // With n elements this makes n-1 links. The last element is not linked onward,
                // because it is read through IncomingOutput.
                for (int i = 0; i < IncomingElements.Count - 1; i++)
                {
                    IncomingElements[i].LinkTo(IncomingElements[i + 1]);
                }
                // Each element is registered through NotifyFault with the element in front of it,
                // in the same direction as the data links.
                for (int i = 1; i < IncomingElements.Count; i++)
                {
                    IncomingElements[i].NotifyFault(IncomingElements[i - 1]);
                }
            }
            // With no outgoing elements, items are posted straight into the serialiser.
            if (OutgoingElements.Count == 0)
            {
                OutgoingInput = Serialiser;
            }
            else
            {
                OutgoingInput = OutgoingElements[0];
                // The last outgoing element feeds the serialiser, while the first one becomes
                // OutgoingInput, where AddItemAsync posts.
                OutgoingElements.Last().LinkTo(Serialiser);
                Serialiser.NotifyFault(OutgoingElements.Last());
                for (int i = 0; i < OutgoingElements.Count - 1; i++)
                {
                    OutgoingElements[i].LinkTo(OutgoingElements[i + 1]);
                }
                for (int i = 1; i < OutgoingElements.Count; i++)
                {
                    OutgoingElements[i].NotifyFault(OutgoingElements[i - 1]);
                }
            }
            if (Logger.IsInformationLoggingEnabled)
            {
                Logger.Log(this, LogLevel.Information, "CommunicationProcessor assembled with " + IncomingElements.Count + " incoming element(s), " + OutgoingElements.Count + " outgoing element(s).");
            }
        }

        /// <summary>
        /// Submits a new element to the outgoing pipeline.
        /// </summary>
        /// <param name="Element">The element to submit.</param>
        /// <returns>The task.</returns>
        public virtual async Task AddItemAsync(T Element)
        {
            // A false result means the outgoing head did not accept the element.
            // Completion.Exception is non-null only when that block has faulted, and it is then
            // passed on as the inner exception. Otherwise the bare message is thrown.
            if (!await OutgoingInput.AddItemAsync(Element).ConfigureAwait(false))
            {
                if (OutgoingInput.Input.Completion.Exception != null)
                {
                    throw new InvalidOperationException("Outgoing pipeline failed.", OutgoingInput.Input.Completion.Exception);
                }
                throw new InvalidOperationException("Outgoing pipeline failed.");
            }
        }

        /// <summary>
        /// Submits new elements to the outgoing pipeline.
        /// </summary>
        /// <param name="Elements">The element to submit.</param>
        /// <returns>The task.</returns>
        public virtual async Task AddItemAsync(IEnumerable<T> Elements)
        {
            // Same failure handling as the single-element overload.
            if (!await OutgoingInput.AddItemAsync(Elements).ConfigureAwait(false))
            {
                if (OutgoingInput.Input.Completion.Exception != null)
                {
                    throw new InvalidOperationException("Outgoing pipeline failed.", OutgoingInput.Input.Completion.Exception);
                }
                throw new InvalidOperationException("Outgoing pipeline failed.");
            }
        }

        /// <summary>
        /// Gets the next element from the incoming pipeline.
        /// </summary>
        /// <param name="Timeout">The timeout.</param>
        /// <returns>The next item.</returns>
        public virtual Task<T> GetItemAsync(int Timeout)
        {
            return IncomingOutput.GetNextAsync(Timeout);
        }

        /// <summary>
        /// Completes all outgoing communications.
        /// </summary>
        /// <returns>The task.</returns>
        public virtual async Task CompleteOutgoingCommunicationAsync()
        {
            // The sender is completed only after the serialiser has finished, so nothing
            // serialised is still on its way into the sender when it completes.
            await CompleteOutgoingPipelineAsync().ConfigureAwait(false);
            Context.Sender.Complete();
        }

        /// <summary>
        /// Waits until all outgoing communications are complete.
        /// </summary>
        /// <returns>The task.</returns>
        public virtual Task WaitForOutgoingCommunicationAsync()
        {
            // Waits without a time limit on the sender, the final outgoing stage.
            return Context.Sender.WaitAsync(Timeout.Infinite);
        }

        /// <summary>
        /// Waits until incoming communications have been completed (The remote site completed them rather than we).
        /// </summary>
        /// <param name="Timeout">Timeout.</param>
        /// <returns>The task.</returns>
        public virtual Task WaitForIncomingCommunicationCompletitionAsync(int Timeout)
        {
            // Waits on the last incoming stage, which is the deserialiser when there are no
            // incoming elements.
            return IncomingOutput.WaitAsync(Timeout);
        }

        /// <summary>
        /// Completes the outgoing pipeline.
        /// </summary>
        /// <returns>The task.</returns>
        public virtual Task CompleteOutgoingPipelineAsync()
        {
            // Completion is started at the head of the chain, and the wait is on the serialiser,
            // which is the last stage before the sender. The sender itself stays open.
            OutgoingInput.Complete();
            return Context.Serialiser.WaitAsync(Timeout.Infinite);
        }

        /// <summary>
        /// Completes the incoming pipeline.
        /// </summary>
        /// <returns>The task.</returns>
        public virtual Task CompleteIncomingPipelineAsync()
        {
            // The receiver is disconnected before the deserialiser completes, so no further data
            // arrives after completion. The wait is on the last incoming stage, so elements
            // already received still drain through the chain.
            Context.Receiver.Disconnect();
            Context.DeSerialiser.Complete();
            return IncomingOutput.WaitAsync(Timeout.Infinite);
        }
        
        /// <summary>
        /// Disconnects all pipelines (to allow recreation or destruction, also to separate the outgoing and incoming pipelines when done communicating.)
        /// </summary>
        public virtual void Disconnect()
        {
            // The flag makes repeated calls do nothing. Disconnecting does not complete any stage,
            // so the stages remain available to the recreation methods through GetContext.
            if (!IsDisconnected)
            {
                IsDisconnected = true;
                Context.Receiver.Disconnect();
                Context.Sender.Disconnect();
                Context.Serialiser.Disconnect();
                Context.DeSerialiser.Disconnect();
                foreach (IPipelineConsumerProducer<T, T> Pipeline in IncomingElements)
                {
                    Pipeline.Disconnect();
                }
                foreach (IPipelineConsumerProducer<T, T> Pipeline in OutgoingElements)
                {
                    Pipeline.Disconnect();
                }
                if (Logger.IsInformationLoggingEnabled)
                {
                    Logger.Log(this, LogLevel.Information, "Pipelines disconnected.");
                }
            }
        }

        /// <summary>
        /// Gets the context of this communication processor.
        /// </summary>
        /// <returns>The context.</returns>
        public ProcessorStateContext<T> GetContext()
        {
            // The context is only handed out once every link has been removed, so reusing its
            // stages cannot leave them attached to this processor.
            if (!IsDisconnected)
            {
                throw new InvalidOperationException("The processor must be disconneted before the context can be recovered.");
            }
            return Context;
        }

        /// <summary>
        /// Gathers exceptions from pipelines in them.
        /// </summary>
        /// <returns>An enumeration of exceptions.</returns>
        public virtual IEnumerable<Exception> GatherExceptions()
        {
            // Only the incoming tail and the outgoing head are inspected. With empty chains these
            // are the deserialiser and the serialiser. The result is an empty list when neither
            // has faulted, never null.
            List<Exception> Exceptions = new List<Exception>();
            if (IncomingOutput.Output.Completion.Exception != null)
            {
                Exceptions.Add(IncomingOutput.Output.Completion.Exception);
            }
            if (OutgoingInput.Input.Completion.Exception != null)
            {
                Exceptions.Add(OutgoingInput.Input.Completion.Exception);
            }
            return Exceptions;
        }
    }
}

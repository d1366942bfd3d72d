using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Almebex.Bcl.Logging;

namespace Almebex.Bcl.Dataflow.Pipeline
{
    /// <summary>
    /// Implements a combined element from multiple sub-elements.
    /// </summary>
    /// <typeparam name="T">
    /// Item type.
    /// </typeparam>
    public abstract class CombinedElement<T> : IPipelineConsumerProducer<T,T>
    {
        #region Abstract
        /// <summary>
        /// Gets a new pipeline consumer/producer element that is identical to this element.
        /// </summary>
        /// <returns>
        /// Re-created pipeline element.
        /// </returns>
        protected abstract IPipelineConsumerProducer<T,T> RecreateProducerConsumer();
        #endregion

        #region Properties
        /// <summary>
        /// Gets the target block for adding items to the pipeline.
        /// </summary>
        public ITargetBlock<T> Input { get; } 

        /// <summary>
        /// Gets the source block for obtaining items from the pipeline.
        /// </summary>
        public ISourceBlock<T> Output { get; }

        /// <summary>
        /// Flag indicating whether the pipeline element is completed.
        /// </summary>
        public bool IsCompleted
        {
            // True once the last element's output is done, including when it faulted or was
            // canceled.
            get
            {
                return Output.Completion.IsCompleted;
            }
        }

        /// <summary>
        /// Gets the active connection to the target. If no connection exists this will be null.
        /// </summary>
        protected IDisposable Connection { get; set; }
        #endregion

        #region Events
        /// <summary>
        /// Event that is raised when the pipeline element has encountered an error during processing.
        /// </summary>
        public event EventHandler<Exception> Faulted;
        #endregion

        #region Protected Fields
        /// <summary>
        /// Pipeline configuration.
        /// </summary>
        protected PipelineSettings Settings { get; }
        
        /// <summary>
        /// Elements combined by this element.
        /// </summary>
        protected IList<IPipelineConsumerProducer<T, T>> InternalElements { get; }
        #endregion

        #region Constructor
        /// <summary>
        /// Initialises the combined element.
        /// </summary>
        /// <param name="Settings">
        /// Configuration.
        /// </param>
        /// <param name="InternalElements">
        /// Elements combined by this element.
        /// </param>
        protected CombinedElement(PipelineSettings Settings, IList<IPipelineConsumerProducer<T, T>> InternalElements)
        {
            this.Settings = Settings ?? throw new ArgumentNullException(nameof(Settings));
            this.InternalElements = InternalElements ?? throw new ArgumentNullException(nameof(InternalElements));

            // At least one element is required because Input and Output are taken from the first
            // and last element. With one element both belong to the same element.
            if (InternalElements.Count < 1) throw new ArgumentException("There must be at least one element.", nameof(InternalElements)); 

            Input = InternalElements[0].Input;
            Output = InternalElements[InternalElements.Count - 1].Output;

            // Links each element to its successor, e.g. with three elements 0→1 and 1→2. The last
            // element's output stays free for LinkTo.
            for (int i = 0; i < InternalElements.Count - 1; i++)
            {
                InternalElements[i].LinkTo(InternalElements[i + 1]);
            }

            // Registers each element from the second on with its predecessor via NotifyFault, the
            // reverse direction of the links made above.
            for (int i = 1; i < InternalElements.Count; i++)
            {
                InternalElements[i].NotifyFault(InternalElements[i - 1]);
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Adds an item to the input queue.
        /// </summary>
        /// <param name="Item">
        /// Item.
        /// </param>
        public Task<bool> AddItemAsync(T Item)
        {
            return Input.SendAsync(Item);
        }

        /// <summary>
        /// Adds multiple items to the input queue.
        /// </summary>
        /// <param name="Items">
        /// Items.
        /// </param>
        public async Task<bool> AddItemAsync(IEnumerable<T> Items)
        {
            if (Items is null) throw new ArgumentNullException(nameof(Items));

            foreach (T item in Items)
            {
                // Stops at the first rejected item: earlier items remain in the pipeline and the
                // rest are not sent. An empty sequence returns true.
                if (!await AddItemAsync(item).ConfigureAwait(false)) return false;
            }

            return true;
        }

        /// <summary>
        /// Gets the next item from the output queue.
        /// </summary>
        public Task<T> GetNextAsync()
        {
            return Output.ReceiveAsync();
        }

        /// <summary>
        /// Gets the next item from the output queue within the given timeout.
        /// </summary>
        /// <param name="Timeout">
        /// Timeout
        /// </param>
        public Task<T> GetNextAsync(int Timeout)
        {
            // Timeout is in milliseconds. If no item arrives in time, the returned task faults
            // with a TimeoutException.
            return Output.ReceiveAsync(TimeSpan.FromMilliseconds(Timeout));
        }

        /// <summary>
        /// Connects the pipeline element to a pipeline target.
        /// </summary>
        /// <param name="Target">
        /// Target.
        /// </param>
        public virtual void LinkTo(IPipelineConsumer<T> Target)
        {
            LinkTo(Target, true);
        }

        /// <summary>
        /// Connects the pipeline element to a pipeline target with the flag to notify completition speciefied.
        /// </summary>
        /// <param name="Target">
        /// Target.
        /// </param>
        /// <param name="NotifyCompletition">
        /// Flag indicating whether the target shall receive completition notification if the end of the pipeline is reached.
        /// </param>
        public virtual void LinkTo(IPipelineConsumer<T> Target, bool NotifyCompletition)
        {
            // Only one outgoing connection is allowed; Disconnect must be called before linking
            // again.
            if (Connection != null) throw new InvalidOperationException("Pipeline element is already connected.");

            // With NotifyCompletition false, completing this element leaves the target open.
            Connection = Output.LinkTo(Target.Input, new DataflowLinkOptions { PropagateCompletion = NotifyCompletition });

            if (Logger.IsInformationLoggingEnabled)
            {
                Logger.Log(this, LogLevel.Information, GetType().Name + " connected to " + Target.GetType().Name + ".", nameof(LinkTo));
            }
        }

        /// <summary>
        /// Notifies the pipeline element that no more items are coming and its internal buffer shall be emptied.
        /// </summary>
        public virtual void Complete()
        {
            Input.Complete();
        }

        /// <summary>
        /// Synchronously waits for the pipeline to finish processing of all items or until a timeout is reached.
        /// </summary>
        /// <param name="Timeout">
        /// Timeout.
        /// </param>
        public void Wait(int Timeout)
        {
            // Wait returns false after Timeout milliseconds, and rethrows a fault of the output
            // wrapped in an AggregateException.
            if (!Output.Completion.Wait(Timeout)) throw new TimeoutException("Operation timed out.");
        }

        /// <summary>
        /// Asynchronously waits for the pipeline to finish processing of all items or until a timeout is reached.
        /// </summary>
        /// <param name="Timeout">
        /// Timeout.
        /// </param>
        public async Task WaitAsync(int Timeout)
        {
            // Task.Delay with -1 waits indefinitely. The delay keeps running even when completion
            // wins.
            var completion = await Task.WhenAny(Output.Completion, Task.Delay(Timeout)).ConfigureAwait(false);

            if (completion == Output.Completion)
            {
                // Awaiting the completed task again rethrows a fault or cancellation of the
                // output, which WhenAny alone would not surface.
                await Output.Completion.ConfigureAwait(false);
            }
            else
            {
                throw new TimeoutException("Operation timed out.");
            }
        }

        /// <summary>
        /// Disconnects the internal elements. This method should be used when no connection ever existed. It uses a different code path than Disconnect.
        /// </summary>
        public void DisconnectInternals()
        {
            // No internal element is re-linked here, so the internal chain stays broken
            // afterwards.
            foreach (var element in InternalElements)
            {
                element.Disconnect();
            }
        }

        /// <summary>
        /// Disconnect the pipeline element from the next element in the pipeline.
        /// </summary>
        public void Disconnect()
        {
            if (Connection != null)
            {
                // Disconnecting the first element drops its link to the second, so it is re-linked
                // below. The other internal links are untouched.
                InternalElements[0].Disconnect();

                if (InternalElements.Count > 1)
                {
                    Logger.Log(this, LogLevel.Information, "Reconnecting internal elements.", nameof(Disconnect));

                    InternalElements[0].LinkTo(InternalElements[1]);
                }

                // Disposing the link stops items flowing from Output to the former target;
                // clearing Connection lets LinkTo be called again.
                Connection?.Dispose();
                Connection = null;

                if (Logger.IsInformationLoggingEnabled)
                {
                    Logger.Log(this, LogLevel.Information, GetType().Name + " is disconnected.", nameof(Disconnect));
                }
            }
        }

        /// <summary>
        /// Notifies the pipeline element that a fault occurred in the next element in the pipeline.
        /// </summary>
        public void Fault (Exception Exception)
        {
            // Only the output block is faulted; the first element's input is not faulted directly.
            Output.Fault(Exception);
        }

        /// <summary>
        /// Notifies the pipeline element about a fault in another pipeline element.
        /// </summary>
        /// <param name="Element">
        /// Element that faulted.
        /// </param>
        public void NotifyFault(IPipelineElement Element)
        {
            // Only the first internal element, the entry of the chain, is registered for the outer
            // fault relation.
            InternalElements[0].NotifyFault(Element);

            if (Logger.IsInformationLoggingEnabled)
            {
                Logger.Log(this, LogLevel.Information, "Combine element " + GetType().Name + " is notifying " + Element.GetType().Name + " of faults.", nameof(NotifyFault));
            }
        }

        /// <summary>
        /// Notifies observers that this element has faulted.
        /// </summary>
        /// <param name="Exception">
        /// Exception to pass to observers.
        /// </param>
        protected void OnFaulted(Exception Exception)
        {
            Faulted?.Invoke(this, Exception);
        }

        /// <summary>
        /// Re-creates this element. Afterwards, this element will get COMPLETED and should no longer be used.
        /// </summary>
        /// <returns>
        /// Re-created element.
        /// </returns>
        public IPipelineConsumerProducer<T, T> Recreate()
        {
            // After Disconnect the old chain has no outgoing link, so items still buffered in it
            // are not forwarded to the former target.
            Disconnect();
            Input.Complete();

            return RecreateProducerConsumer();
        }
        #endregion
    }
}

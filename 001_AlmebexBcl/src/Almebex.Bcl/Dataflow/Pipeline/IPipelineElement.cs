using System;
using System.Threading.Tasks;

namespace Almebex.Bcl.Dataflow.Pipeline
{
    /// <summary>
    /// Represents a generic pipeline element that is either an <see cref="ICommandProcessor{TIn,TOut}"/>,
    /// <see cref="IPipelineConsumerProducer{TIn,TOut}"/>, <see cref="IPipelineConsumer{TIn}"/> or
    /// <see cref="IPipelineProducer{TOut}"/>.
    /// </summary>
    public interface IPipelineElement
    {
        /// <summary>
        /// Gets a value indicating whether the pipeline element is complete.
        /// </summary>
        bool IsCompleted { get; }

        /// <summary>
        /// Occurs when the <see cref="IPipelineElement"/> faults.
        /// </summary>
        event EventHandler<Exception> Faulted;

        /// <summary>
        /// Signals the <see cref="IPipelineElement"/> to complete, marking it as finished after current processing has
        /// ended.
        /// </summary>
        void Complete();

        /// <summary>
        /// Waits until the <see cref="IPipelineElement"/> completes, or until the <paramref name="Timeout"/> has
        /// elapsed.
        /// </summary>
        /// <param name="Timeout">The time to wait in milliseconds before timing out.</param>
        void Wait(int Timeout);

        /// <summary>
        /// Asynchronously Waits until the <see cref="IPipelineElement"/> completes, or until the
        /// <paramref name="Timeout"/> has elapsed.
        /// </summary>
        /// <param name="Timeout">The timeout in milliseconds before timing out.</param>
        /// <returns>An awaitable <see cref="Task"/>.</returns>
        Task WaitAsync(int Timeout);

        /// <summary>
        /// Disconnects the <see cref="IPipelineElement"/> without completing, aborting all processing underway.
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Transitions the <see cref="IPipelineElement"/> to its <see cref="IPipelineElement.IsCompleted"/> state,
        /// setting a this <see cref="Exception"/>, and releasing on all awaiters.  If called multiple times; only the
        /// first exception is stored for future exceptions.
        /// </summary>
        /// <param name="Exception">The <see cref="Exception"/> to store.</param>
        void Fault(Exception Exception);
    }
}

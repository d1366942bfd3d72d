using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace Almebex.Bcl.Dataflow
{
    /// <summary>
    /// Represents a mechansism for buffered asynchronous communication; items participating in the communication are
    /// caried between two <see cref="T:ICommunicationProcessor{T}"/>.
    /// </summary>
    /// <typeparam name="T">The type of element processed.</typeparam>
    public interface ICommunicationProcessor<T>
    {
        /// <summary>
        /// Gets a value indicating whether the <see cref="T:ICommunicationProcessor{T}"/> was disconnected prior to
        /// completion.
        /// </summary>
        bool IsDisconnected { get; }

        /// <summary>
        /// Adds an element to the data pool.
        /// </summary>
        /// <param name="Element">The element to add.</param>
        /// <returns>An awaitable <see cref="Task"/>.</returns>
        Task AddItemAsync(T Element);

        /// <summary>
        /// Adds a sequence of T to the data pool.
        /// </summary>
        /// <param name="Elements">The elements to add.</param>
        /// <returns>An awaitable <see cref="Task"/>.</returns>
        Task AddItemAsync(IEnumerable<T> Elements);

        /// <summary>
        /// Asynchronously retrieves the next element from the data pool.
        /// </summary>
        /// <param name="Timeout">The time in milliseconds to wait until the communication is aborted.</param>
        /// <returns>The next element in the data pool.</returns>
        Task<T> GetItemAsync(int Timeout);

        /// <summary>
        /// Completes the <see cref="T:PipelineProcessingPosition"/> and all preceeding
        /// <see cref="T:PipelineProcessingPosition"/> in the <see cref="IPipelineStep"/>.
        /// </summary>
        /// <returns>An awaitable <see cref="Task"/>.</returns>
        Task CompleteOutgoingPipelineAsync();

        /// <summary>
        /// Completes the communication of the <see cref="IPipelineStep"/> that processes the outgoing direction.
        /// </summary>
        /// <returns>An awaitable <see cref="Task"/>.</returns>
        Task CompleteOutgoingCommunicationAsync();

        /// <summary>
        /// Asynchronously waits until the communication process of the <see cref="IPipelineStep"/> processing the
        /// outgoing direction completes.
        /// </summary>
        /// <returns>An awaitable <see cref="Task"/>.</returns>
        /// <exception cref="T:System.Threading.Tasks.TaskCanceledException">Thrown when the operation was disconnected
        /// prior to completing.</exception>
        Task WaitForOutgoingCommunicationAsync();

        /// <summary>
        /// Waits until the communication process of the <see cref="IPipelineStep"/> processing the incoming direction
        /// completes.
        /// </summary>
        /// <param name="Timeout">The time to wait before the communication is aborted.</param>
        /// <returns>An awaitable <see cref="Task"/>.</returns>
        /// <exception cref="T:System.Threading.Tasks.TaskCanceledException">Thrown when the operation was disconnected
        /// prior to completing.</exception>
        Task WaitForIncomingCommunicationCompletitionAsync(int Timeout);

        /// <summary>
        /// Completes the <see cref="T:PipelineProcessingPosition"/> and all preceeding
        /// <see cref="T:PipelineProcessingPosition"/> in the <see cref="IPipelineStep"/>.
        /// </summary>
        /// <returns>An awaitable <see cref="Task"/>.</returns>
        Task CompleteIncomingPipelineAsync();

        /// <summary>
        /// Disconnects all blocks within the communication process of the <see cref="IPipelineStep"/>.
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Gets the shared <see cref="T:ProcessorStateContext"/> used in this communication.
        /// </summary>
        /// <returns>The <see cref="T:ProcessorStateContext"/></returns>
        ProcessorStateContext<T> GetContext();

        /// <summary>
        /// Gathers all exceptions from the communication process that occured during the lifecycle of the
        /// <see cref="T:ICommunicationProcessor{T}"/>.
        /// </summary>
        /// <returns>The <see cref="Exception"/>s that occured in the communication.</returns>
        IEnumerable<Exception> GatherExceptions();
    }
}

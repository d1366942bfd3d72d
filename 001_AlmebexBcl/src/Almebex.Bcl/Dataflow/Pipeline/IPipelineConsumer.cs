using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace Almebex.Bcl.Dataflow.Pipeline
{
    /// <summary>
    /// Represents an <see cref="IPipelineElement"/> that is able to accept one or several elements.
    /// </summary>
    /// <typeparam name="TIn">The type of elements that this pipeline element takes in.</typeparam>
    public interface IPipelineConsumer<in TIn> : IPipelineElement
    {
        /// <summary>
        /// Gets the <see cref="ITargetBlock{TInput}"/> which accepts the incoming messages.
        /// </summary>
        ITargetBlock<TIn> Input { get; }

        /// <summary>
        /// Asynchronously posts an element to the <see cref="ITargetBlock{TInput}"/>, without blocking.
        /// </summary>
        /// <param name="Item">The item to post.</param>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation to compute the value of the
        /// <paramref name="Item "/>property.</returns>
        Task<bool> AddItemAsync(TIn Item);

        /// <summary>
        /// Asynchronously posts several elements to the <see cref="ITargetBlock{TInput}"/>, without blocking.
        /// </summary>
        /// <param name="Items">The elements to post.</param>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation to compute the value of every element
        /// of <paramref name="Items"/>.</returns>
        Task<bool> AddItemAsync(IEnumerable<TIn> Items);

        /// <summary>
        /// Notifies the command processor that an exception has ocurred in another command processor in the
        /// communication chain.
        /// </summary>
        /// <param name="Element">The command processor that faulted with an exception.</param>
        void NotifyFault(IPipelineElement Element);
    }
}

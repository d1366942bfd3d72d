using System.Threading.Tasks.Dataflow;

namespace Almebex.Bcl.Dataflow.Pipeline
{
    /// <summary>
    /// Represents an <see cref="IPipelineConsumerProducer{TIn,TOut}"/> that executes a command after processing an
    /// element.
    /// </summary>
    /// <typeparam name="TIn">The type of elements that this pipeline element takes in.</typeparam>
    /// <typeparam name="TOut">The type of elements this <see cref="IPipelineElement"/> provides.</typeparam>
    public interface ICommandProcessor<in TIn, TOut> : IPipelineConsumerProducer<TIn, TOut>
    {
        /// <summary>
        /// Recreates the source block of the pipeline element, allowing for the pipeline element to see new elements.
        /// </summary>
        /// <returns>The current instance of the <see cref="ICommandProcessor{TIn,TOut}"/>.</returns>
        new ICommandProcessor<TIn, TOut> Recreate();
    }
}

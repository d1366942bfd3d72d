namespace Almebex.Bcl.Dataflow.Pipeline
{
    /// <summary>
    /// Represents an <see cref="IPipelineElement"/> that can both accept and provide one or several elements.
    /// </summary>
    /// <typeparam name="TIn">The type of elements that this pipeline element takes in.</typeparam>
    /// <typeparam name="TOut">The type of elements this <see cref="IPipelineElement"/> provides.</typeparam>
    public interface IPipelineConsumerProducer<in TIn, TOut> : IPipelineConsumer<TIn>, IPipelineProducer<TOut>
    {
        /// <summary>
        /// Recreates the source block of the pipeline element, allowing for the pipeline element to see new elements.
        /// </summary>
        /// <returns>The current instance of the <see cref="IPipelineConsumerProducer{TIn,TOut}"/>.</returns>
        IPipelineConsumerProducer<TIn, TOut> Recreate();
    }
}

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Almebex.Bcl.Logging;

namespace Almebex.Bcl.Dataflow.Pipeline
{
    /// <summary>
    /// * THIS CLASS IS BEWARE NOT TO USE! It is not well tested and might contain bugs or even never worked at all because this class was not intended to ever be used. *
    /// Base-class for pipeline producers that transform each given item to multple items and passes the result to the next element in  the pipeline.
    /// </summary>
    /// <typeparam name="TIn">
    /// Item type accepted by the element.
    /// </typeparam>
    /// <typeparam name="TOut">
    /// Item type delivered by the element.
    /// </typeparam>
    /// <remarks>
    /// * THIS CLASS IS BEWARE NOT TO USE! It is not well tested and might contain bugs or even never worked at all because this class was not intended to ever be used. *
    /// </remarks>
    public abstract class MultiTransformingElement<TIn, TOut> : PipelineConsumerProducer<TIn, TOut>
    {
        #region Protected Abstract
        /// <summary>
        /// Transforms the given item to an output item.
        /// </summary>
        /// <param name="Item">
        /// Item to transform.
        /// </param>
        /// <returns>
        /// Transformed item.
        /// </returns>
        protected abstract IEnumerable<TOut> Transform(TIn Item);
        #endregion

        /// <summary>
        /// Gets the number of items waiting for input to the block.
        /// </summary>
        public int InputCount
        {
            get
            {
                // The constructor assigns a TransformManyBlock to Block, which this cast relies
                // on.
                return (Block as TransformManyBlock<TIn, TOut>).InputCount;
            }
        }

        /// <summary>
        /// Gets the number of items this element provides.
        /// </summary>
        public int OutputCount
        {
            get
            {
                return (Block as TransformManyBlock<TIn, TOut>).OutputCount;
            }
        }

        #region Constructor
        /// <summary>
        /// Initialises the pipeline element.
        /// </summary>
        /// <param name="Settings">
        /// Pipeline configuration.
        /// </param>
        protected MultiTransformingElement(PipelineSettings Settings) : this(Settings, Settings.Parallelism)
        {

        }

        /// <summary>
        /// Initialises the pipeline element with a custom parallelism setting.
        /// </summary>
        /// <param name="Settings">
        /// Pipeline configuration.
        /// </param>
        /// <param name="ParallelismOverride">
        /// Maximium number of active sub tasks.
        /// </param>
        protected MultiTransformingElement(PipelineSettings Settings, int ParallelismOverride) : base(Settings)
        {
            // When BufferSize items are held, SendAsync waits until space frees. Canceling
            // Settings.Token ends the block as canceled, not faulted.
            ExecutionDataflowBlockOptions opt = new ExecutionDataflowBlockOptions()
            {
                BoundedCapacity = Settings.BufferSize,
                MaxDegreeOfParallelism = ParallelismOverride,
                CancellationToken = Settings.Token,
                MaxMessagesPerTask = Settings.MaxMessagesPerTask,
            };

            // Transform runs once per input item; each returned item is emitted separately, and an
            // empty sequence emits nothing for that input.
            Block = new TransformManyBlock<TIn, TOut>(Transform, opt);

            // Set completition
            Block.Completion.ContinueWith(x =>
            {
                // x.Exception is an AggregateException wrapping the original error; it is passed
                // on unchanged to the fault target and observers.
                Logger.Log(this,LogLevel.Error, "Pipeline element faulted.", x.Exception);
                FaultTarget?.Fault(x.Exception);
                OnFaulted(x.Exception);
            }, TaskContinuationOptions.OnlyOnFaulted);

            // NotOnFaulted also covers cancellation, so "finished execution" is logged when
            // Settings.Token is canceled as well.
            Block.Completion.ContinueWith(_ =>
            {
                if (Logger.IsInformationLoggingEnabled)
                {
                    Logger.Log(this, LogLevel.Information, "Pipeline element finished execution.");
                }
            }, TaskContinuationOptions.NotOnFaulted);
        }
        #endregion
    }
}

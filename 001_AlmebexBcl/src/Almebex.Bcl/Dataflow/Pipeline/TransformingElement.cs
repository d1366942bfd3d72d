/*
 * Base for stages that map each input item to exactly one output item. It builds a TransformBlock
 * that calls the subclass's Transform, sizes it from the pipeline settings and attaches its own
 * completion handlers.
 */
using System;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Almebex.Bcl.Logging;

namespace Almebex.Bcl.Dataflow.Pipeline
{
	public abstract class TransformingElement<TIn, TOut> : PipelineConsumerProducer<TIn, TOut>
	{
		public int InputCount => (Block as TransformBlock<TIn, TOut>).InputCount;
		public int OutputCount => (Block as TransformBlock<TIn, TOut>).OutputCount;

		protected abstract TOut Transform(TIn Item);

		protected TransformingElement(PipelineSettings Settings)
			: this(Settings, Settings.Parallelism)
		{
			
		}

		/// <summary>
		/// ParallelismOverride may be -1, which PipelineSettings uses for non-positive values and
		/// Dataflow treats as unbounded.
		/// </summary>
		protected TransformingElement(PipelineSettings Settings, int ParallelismOverride)
			: base(Settings)
		{
			Block = new TransformBlock<TIn, TOut>(Transform, new ExecutionDataflowBlockOptions
			{
				BoundedCapacity = Settings.BufferSize,
				MaxDegreeOfParallelism = ParallelismOverride,
				CancellationToken = Settings.Token,
				MaxMessagesPerTask = Settings.MaxMessagesPerTask
			});

			// These handlers do not disconnect. Faulted is raised through OnFaulted because the
			// event can only be invoked in its declaring class.
			Block.Completion.ContinueWith(x =>
			{
				Logger.Log(this, LogLevel.Error, "Pipeline element faulted.", x.Exception);
				FaultTarget?.Fault(x.Exception);
				OnFaulted(x.Exception);
			}, TaskContinuationOptions.OnlyOnFaulted);

			Block.Completion.ContinueWith(_ =>
			{
				if (Logger.IsInformationLoggingEnabled)
					Logger.Log(this, LogLevel.Information, "Pipeline element finished execution.");
			}, TaskContinuationOptions.NotOnFaulted);
		}
	}
}

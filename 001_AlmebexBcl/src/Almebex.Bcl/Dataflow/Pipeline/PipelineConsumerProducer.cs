/*
 * Wraps one TPL Dataflow propagator block as a pipeline stage that both consumes and produces, so
 * Input and Output are the same block. Items enter through AddItemAsync and leave through
 * GetNextAsync or along the single link made by LinkTo. Completion handlers log the outcome, pass
 * a fault to the registered fault target and drop the link. Subclasses supply the block and a
 * fresh copy for Recreate.
 */
using Almebex.Bcl.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace Almebex.Bcl.Dataflow.Pipeline
{
	public abstract class PipelineConsumerProducer<TIn, TOut> : IPipelineConsumerProducer<TIn, TOut>
	{
		/// <summary>
		/// Builds a new, unconnected element of the same kind; Recreate calls it only after
		/// disconnecting and completing the current one.
		/// </summary>
		protected abstract IPipelineConsumerProducer<TIn, TOut> RecreateProducerConsumer();

		public event EventHandler<Exception> Faulted;

		public ITargetBlock<TIn> Input => Block;

		public ISourceBlock<TOut> Output => Block;

		public bool IsCompleted => Block.Completion.IsCompleted;

		protected IPropagatorBlock<TIn, TOut> Block { get; set; }

		protected IPipelineElement FaultTarget { get; set; }

		protected IDisposable Connection { get; set; }

		protected PipelineSettings Settings { get; }

		/// <summary>
		/// Leaves Block unset and attaches no completion handlers, so a subclass using it must
		/// assign Block and watch its completion itself.
		/// </summary>
		protected PipelineConsumerProducer(PipelineSettings Settings)
		{
			this.Settings = Settings ?? throw new ArgumentNullException(nameof(Settings));
		}

		protected PipelineConsumerProducer(PipelineSettings Settings, IPropagatorBlock<TIn, TOut> Block)
		{
			this.Settings = Settings ?? throw new ArgumentNullException(nameof(Settings));
			this.Block = Block ?? throw new ArgumentNullException(nameof(Block));


			// On a fault, the fault target is told before Faulted is raised. The element
			// disconnects in either outcome, and cancellation takes the second branch.
			Block.Completion.ContinueWith(x =>
			{
				Logger.Log(this, LogLevel.Error, "Pipeline element faulted.", x.Exception);
				FaultTarget?.Fault(x.Exception);
				Faulted?.Invoke(this, x.Exception);
				Disconnect();
			}, TaskContinuationOptions.OnlyOnFaulted);
			Block.Completion.ContinueWith(x =>
			{
				if (Logger.IsInformationLoggingEnabled)
					Logger.Log(this, LogLevel.Information, "Pipeline element finished execution.");
				Disconnect();
			}, TaskContinuationOptions.NotOnFaulted);
		}

		public Task<bool> AddItemAsync(TIn Item)
		{
			return Block.SendAsync(Item);
		}

		/// <summary>
		/// Sends items one at a time, each waiting for buffer space. Returns false at the first
		/// item the block declines, for example after Complete, and sends none after it.
		/// </summary>
		public async Task<bool> AddItemAsync(IEnumerable<TIn> Items)
		{
			if (Items == null)
				throw new ArgumentNullException(nameof(Items));
			
			foreach (TIn Item in Items)
			{
				if (!await AddItemAsync(Item).ConfigureAwait(false))
					return false;
			}
			return true;
		}

		public Task<TOut> GetNextAsync()
		{
			return Block.ReceiveAsync();
		}

		public Task<TOut> GetNextAsync(int Timeout)
		{
			return Block.ReceiveAsync(TimeSpan.FromMilliseconds(Timeout));
		}

		public virtual void LinkTo(IPipelineConsumer<TOut> Target)
		{
			LinkTo(Target, true);
		}

		/// <summary>
		/// Only one outgoing link is allowed, so a second call throws. With NotifyCompletition set,
		/// completing or faulting this block also completes or faults the target's input.
		/// </summary>
		public virtual void LinkTo(IPipelineConsumer<TOut> Target, bool NotifyCompletition)
		{
			if (Connection != null)
				throw new InvalidOperationException("Pipeline element is already connected.");

			Connection = Block.LinkTo(Target.Input, new DataflowLinkOptions { PropagateCompletion = NotifyCompletition });
			if (Logger.IsInformationLoggingEnabled)
				Logger.Log(this, LogLevel.Information, GetType().Name + " connected to " + Target.GetType().Name + ".");
		}

		public virtual void Complete()
		{
			Block.Complete();
		}

		public void Wait(int Timeout)
		{
			if (!Block.Completion.Wait(Timeout))
				throw new TimeoutException("Operation timed out.");
		}

		/// <summary>
		/// Awaiting Completion after it wins rethrows its fault or cancellation. The delay keeps
		/// running if the block finishes first.
		/// </summary>
		public async Task WaitAsync(int Timeout)
		{
			if (await Task.WhenAny(Block.Completion, Task.Delay(Timeout)).ConfigureAwait(false) == Block.Completion)
				await Block.Completion.ConfigureAwait(false);
			else
				throw new TimeoutException("Operation timed out.");
		}

		/// <summary>
		/// Does nothing when neither a fault target nor a link is set, so repeated calls from the
		/// handlers and Recreate have no further effect.
		/// </summary>
		public void Disconnect()
		{
			if (FaultTarget != null || Connection != null)
			{
				FaultTarget = null;
				Connection?.Dispose();
				Connection = null;
				if (Logger.IsInformationLoggingEnabled)
					Logger.Log(this, LogLevel.Information, GetType().Name + " is disconnected.");
			}
		}

		public void Fault(Exception Exception)
		{
			Block.Fault(Exception);
		}

		public void NotifyFault(IPipelineElement Element)
		{
			if (FaultTarget != null)
				throw new InvalidOperationException("Pipeline element is already connected.");
			FaultTarget = Element ?? throw new ArgumentNullException(nameof(Element));
			if (Logger.IsInformationLoggingEnabled)
				Logger.Log(this, LogLevel.Information, GetType().Name + " is notifying " + FaultTarget.GetType().Name + " of faults.");
		}

		protected void OnFaulted(Exception Exception)
		{
			Faulted?.Invoke(this, Exception);
		}

		/// <summary>
		/// The link is disposed before Complete, so items the old block still finishes are not
		/// forwarded to the old target.
		/// </summary>
		public IPipelineConsumerProducer<TIn, TOut> Recreate()
		{
			Disconnect();
			Block.Complete();
			return RecreateProducerConsumer();
		}
	}
}

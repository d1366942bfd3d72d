/*
 * Final stage of sending: each byte array it receives goes to the communicator's SendAsync, one at
 * a time, so arrays go out in arrival order. It only consumes and has no outgoing link, so
 * Disconnect just forgets the fault target. When its block ends, handlers log the outcome and pass
 * a fault to the fault target while raising Faulted. Only after a normal finish do they ask the
 * communicator to start closing the outgoing side.
 */
using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Logging;
using Almebex.Bcl.Utility;
using Almebex.Bcl.Utility.Arrays;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace Almebex.Bcl.Dataflow.Pipeline.Send
{
	public class NetworkSender : IPipelineConsumer<IArray>
	{
		public event EventHandler<Exception> Faulted;

		public ITargetBlock<IArray> Input => Sender;

		public bool IsCompleted => Sender.Completion.IsCompleted;

		/// <summary>
		/// Number of arrays queued but not yet handed to the communicator.
		/// </summary>
		public int Count => Sender.InputCount;

		protected ActionBlock<IArray> Sender { get; }

		protected ICommunicator Communicator { get; }

		protected IPipelineElement FaultTarget { get; set; }

		public NetworkSender(ICommunicator Communicator, PipelineSettings Settings)
		{
			this.Communicator = Communicator ?? throw new ArgumentNullException(nameof(Communicator));
			if (Settings == null)
				throw new ArgumentNullException(nameof(Settings));

			// BoundedCapacity makes AddItemAsync wait once BufferSize arrays are queued.
			Sender = new ActionBlock<IArray>(Communicator.SendAsync, new ExecutionDataflowBlockOptions
			{
				BoundedCapacity = Settings.BufferSize,
				MaxDegreeOfParallelism = 1,
				CancellationToken = Settings.Token,
				MaxMessagesPerTask = Settings.MaxMessagesPerTask
			});

			Sender.Completion.ContinueWith(task =>
			{
				Logger.Log(this, LogLevel.Error, "Pipeline element faulted.", task.Exception);
				FaultTarget?.Fault(task.Exception);
				Faulted?.Invoke(this, task.Exception);
				Disconnect();
			}, TaskContinuationOptions.OnlyOnFaulted);
			Sender.Completion.ContinueWith(_ =>
			{
				if (Logger.IsInformationLoggingEnabled)
					Logger.Log(this, LogLevel.Information, "Pipeline element finished execution.");
				Disconnect();
			}, TaskContinuationOptions.NotOnFaulted);
			// Runs only when the block ran to completion, not when it was cancelled or faulted.
			// Unwrap turns the async lambda into the close task itself, so a failing
			// InitiateCloseAsync is caught and logged by the last continuation.
			Sender.Completion.ContinueWith(async _ =>
			{
				await Communicator.InitiateCloseAsync().ConfigureAwait(false);
				if (Logger.IsInformationLoggingEnabled)
					Logger.Log(this, LogLevel.Information, "Network receiver finished, closing outgoing communication.");
			}, TaskContinuationOptions.OnlyOnRanToCompletion).Unwrap().ContinueWith(task =>
				Logger.Log(this, LogLevel.Error, "Closing outgoing communication failed.", task.Exception), TaskContinuationOptions.OnlyOnFaulted);
		}

		public Task<bool> AddItemAsync(IArray Item)
		{
			return Sender.SendAsync(Item);
		}

		/// <summary>
		/// Stops at the first array the block declines, for example after Complete, and returns
		/// false.
		/// </summary>
		public async Task<bool> AddItemAsync(IEnumerable<IArray> Items)
		{
			if (Items == null)
				throw new ArgumentNullException(nameof(Items));

			foreach (IArray Item in Items)
			{
				if (!await AddItemAsync(Item).ConfigureAwait(false))
					return false;
			}

			return true;
		}

		public void Complete()
		{
			Sender.Complete();
		}

		public void Wait(int Timeout)
		{
			if (!Sender.Completion.Wait(Timeout))
				throw new TimeoutException("Operation timed out.");
		}

		public async Task WaitAsync(int Timeout)
		{
			if (await Task.WhenAny(Sender.Completion, Task.Delay(Timeout)).ConfigureAwait(false) == Sender.Completion)
				await Sender.Completion.ConfigureAwait(false);
			else
				throw new TimeoutException("Operation timed out.");
		}

		public void Disconnect()
		{
			if (FaultTarget != null)
			{
				FaultTarget = null;
				if (Logger.IsInformationLoggingEnabled)
					Logger.Log(this, LogLevel.Information, GetType().Name + " is disconnected.");
			}
		}

		/// <summary>
		/// ActionBlock implements Fault only explicitly, hence the cast to IDataflowBlock.
		/// </summary>
		public void Fault(Exception Exception)
		{
			((IDataflowBlock) Sender).Fault(Exception);
		}

		/// <summary>
		/// Accepts a single fault target; a second registration throws.
		/// </summary>
		public void NotifyFault(IPipelineElement Element)
		{
			if (FaultTarget != null)
				throw new InvalidOperationException("Pipeline element is already connected.");
			FaultTarget = Element ?? throw new ArgumentNullException(nameof(Element));
			if (Logger.IsInformationLoggingEnabled)
				Logger.Log(this, LogLevel.Information, GetType().Name + " is notifying " + FaultTarget.GetType().Name + " of faults.");
		}
	}
}

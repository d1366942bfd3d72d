/*
 * Feeds data read from an ICommunicator into a bounded dataflow buffer that downstream elements
 * link to or pull from. A background loop awaits each receive and posts the result to the buffer,
 * and because the buffer is bounded, a full buffer holds up the next read. The way the loop ends
 * decides how the buffer ends: a normal exit or a ConnectionClosedException completes it, while
 * any other exception or token cancellation faults it. When the buffer finishes, whether faulted
 * or not, its link to the consumer is removed, and a fault is also logged and raised through
 * Faulted.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

using Almebex.Bcl.Communication.Utility;
using Almebex.Bcl.Logging;
using Almebex.Bcl.Utility.Arrays;

namespace Almebex.Bcl.Dataflow.Pipeline.Receive
{
	public class NetworkReceiver : IPipelineProducer<IArray>
	{
		public ISourceBlock<IArray> Output { get; }

		public event EventHandler<Exception> Faulted;

		public bool IsCompleted => Queue.Completion.IsCompleted;

		public int Count => Queue.Count;

		protected BufferBlock<IArray> Queue { get; }

		protected ICommunicator Communicator { get; }

		protected IDisposable Connection { get; set; }

		protected Task Receiving { get; }

		public NetworkReceiver(ICommunicator Communicator, PipelineSettings Settings, IArrayFactory ArrayFactory)
		{
			this.Communicator = Communicator ?? throw new ArgumentNullException(nameof(Communicator));

			if (Settings == null)
			{
				throw new ArgumentNullException(nameof(Settings));
			}

			var dataflowSettings = new ExecutionDataflowBlockOptions()
			{
				BoundedCapacity = Settings.BufferSize,
				MaxDegreeOfParallelism = 1,
				CancellationToken = Settings.Token,
				MaxMessagesPerTask = Settings.MaxMessagesPerTask
			};

			Queue = new BufferBlock<IArray>(dataflowSettings);
			Output = Queue;
			Queue.Completion.ContinueWith((task) =>
			{
				Logger.Log(this, LogLevel.Error, "Pipeline element faulted.", task.Exception);
				Faulted?.Invoke(this, task.Exception);
				Disconnect();
			}, TaskContinuationOptions.OnlyOnFaulted);

			Queue.Completion.ContinueWith((_) =>
			{
				if (Logger.IsInformationLoggingEnabled)
				{
					Logger.Log(this, LogLevel.Information, "Pipeline element finished execution.");
				}

				Disconnect();
			}, TaskContinuationOptions.NotOnFaulted);

			Receiving = Task.Run(async () =>
			{
				// Stops after cancellation or once the buffer has completed, for example after
				// Complete or Fault was called from outside.
				while (!Settings.Token.IsCancellationRequested && !IsCompleted)
				{
					ITargetBlock<IArray> bufferBlock = Queue;

					IArray data = await Communicator.ReceiveAsync(ArrayFactory).ConfigureAwait(false);

					await bufferBlock.SendAsync(data, Settings.Token).ConfigureAwait(false);
				}
			}, Settings.Token);

			Receiving.ContinueWith((_) => Complete(), TaskContinuationOptions.NotOnFaulted);
			Receiving.ContinueWith((task) =>
			{
				// The loop's exception arrives wrapped in an AggregateException, so its inner
				// exception is the one checked.
				if (task.Exception.InnerException is ConnectionClosedException)
				{
					if (Logger.IsInformationLoggingEnabled)
					{
						Logger.Log(this, LogLevel.Information, "Communication was closed by the other side, stopping network receiver.");
					}

					Complete();
				}
				else
				{
					Fault(task.Exception);
				}
			}, TaskContinuationOptions.OnlyOnFaulted);

			// Cancellation faults the buffer at once, without waiting for a pending receive to
			// return.
			Settings.Token.Register(() => Fault(new TaskCanceledException("Network receiver was cancelled")));
		}

		public Task<IArray> GetNextAsync() => Queue.ReceiveAsync();

		public Task<IArray> GetNextAsync(int Timeout) => Queue.ReceiveAsync(TimeSpan.FromMilliseconds(Timeout));

		public virtual void LinkTo(IPipelineConsumer<IArray> Target) => LinkTo(Target, true);

		/// <summary>
		/// Only one link is allowed at a time, and Disconnect clears it so another link can be
		/// made. With NotifyCompletition true, the target's input completes or faults together with
		/// this buffer.
		/// </summary>
		public virtual void LinkTo(IPipelineConsumer<IArray> Target, bool NotifyCompletition)
		{
			if (Connection != null)
			{
				throw new InvalidOperationException("Pipeline element is already connected.");
			}

			Connection = Queue.LinkTo(Target.Input, new DataflowLinkOptions(){ PropagateCompletion = NotifyCompletition });

			if (Logger.IsInformationLoggingEnabled)
			{
				Logger.Log(this, LogLevel.Information, GetType().Name + " connected to " + Target.GetType().Name + ".");
			}
		}

		public void Complete() => Queue.Complete();

		public void Disconnect()
		{
			Connection?.Dispose();
			Connection = null;
		}

		public void Wait(int Timeout)
		{
			if (!Queue.Completion.Wait(Timeout))
			{
				throw new TimeoutException("Operation timed out.");
			}
		}

		public async Task WaitAsync(int Timeout)
		{
			// Awaiting the completion after it wins the race rethrows a fault. On timeout the
			// buffer keeps running.
			if (await Task.WhenAny(Queue.Completion, Task.Delay(Timeout)).ConfigureAwait(false) == Queue.Completion)
			{
				await Queue.Completion.ConfigureAwait(false);
			}
			else
			{
				throw new TimeoutException("Operation timed out.");
			}
		}

		public void Fault(Exception Exception) => ((IDataflowBlock) Queue).Fault(Exception);
	}
}

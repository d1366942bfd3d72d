using System;
using System.Threading;

namespace Almebex.Bcl.Dataflow.Pipeline
{
	/// <summary>
	/// Immutable settings shared by pipeline elements when they build their blocks.
	/// </summary>
	public class PipelineSettings
	{
		public CancellationToken Token { get; }
		public int BufferSize { get; }
		public int MaxMessagesPerTask { get; }
		public int Parallelism { get; }

		/// <summary>
		/// Creates a new Pipeline element settings instance.
		/// </summary>
		/// <param name="Token">Cancellation token to use for the element.</param>
		/// <param name="BufferSize">Maximum number of messages to buffer.</param>
		/// <param name="MaxMessagesPerTask">Maximum number of messages to handle in one task.</param>
		/// <param name="Parallelism">Maximum number of tasks running in parallel.</param>
		public PipelineSettings(CancellationToken Token, int BufferSize, int MaxMessagesPerTask, int Parallelism)
		{
			// BufferSize and MaxMessagesPerTask have no unbounded form here; values below 1 are
			// rejected.
			if (BufferSize < 1)
				throw new ArgumentException("Buffer size must be at least 1.", nameof(BufferSize));
			if (MaxMessagesPerTask < 1)
				throw new ArgumentException("Max messages per task must be at least 1.", nameof(MaxMessagesPerTask));
			// Zero or negative means no limit: -1 is the dataflow value for unbounded parallelism.
			if (Parallelism <= 0)
				Parallelism = -1;

			this.Token = Token;
			this.BufferSize = BufferSize;
			this.MaxMessagesPerTask = MaxMessagesPerTask;
			this.Parallelism = Parallelism;
		}
	}
}

/*
 * Thread-safe ulong counter: IncreaseSequence hands out the current value and advances it, and
 * Peek reads it, both under the same lock.
 */
namespace Almebex.Bcl.Communication.Utility
{
	public class SequenceProvider : ISequenceProvider
	{
		public virtual ulong SequenceNumber
		{
			get
			{
				lock (sync)
				{
					return sequenceNumber;
				}
			}
		}

		protected ulong sequenceNumber;

		protected object sync;

		public SequenceProvider()
			: this(0)
		{ }

		public SequenceProvider(ulong StartingNumber)
		{
			sequenceNumber = StartingNumber;
			sync = new object();
		}

		/// <summary>
		/// Returns the value from before the increment: starting at 5 it returns 5 and leaves 6. At
		/// ulong.MaxValue the checked increment throws OverflowException.
		/// </summary>
		public virtual ulong IncreaseSequence()
		{
			lock (sync)
			{
				checked
				{
					sequenceNumber++;
				}

				return sequenceNumber - 1;
			}
		}

		public virtual ulong Peek()
		{
			lock (sync)
			{
				checked
				{
					return sequenceNumber;
				}
			}
		}
	}
}

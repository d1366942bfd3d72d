using System;

namespace Almebex.Bcl.Communication.Utility
{
    /// <summary>
    /// Defines an object that provides a 64-bit unsignen number that is used as a sequence count on packets sent.
    /// </summary>
    public interface ISequenceProvider
    {
        /// <summary>
        /// Gets the current sequence number.
        /// </summary>
        ulong SequenceNumber { get; }

        /// <summary>
        /// Increases the sequence number by one and returns the old number.
        /// </summary>
        /// <returns>The old sequence number.</returns>
        /// <exception cref="T:System.OverflowException">Thrown when the increment resulted in an overflow.</exception>
        ulong IncreaseSequence();

        /// <summary>
        /// Gets the current sequence number without altering it.
        /// </summary>
        /// <returns>The current sequence number.</returns>
        ulong Peek();
    }
}

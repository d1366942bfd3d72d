using System;

namespace Almebex.Bcl.Communication.TransferDescription
{
    /// <summary>
    /// Exception type for a received request of the initiating side to start a transfer.
    /// </summary>
    public class TransferRequestedException : Exception
    {
        /// <summary>
        /// Name of the transfer.
        /// </summary>
        public string TransferName { get; }

        /// <summary>
        /// Creates new instance of the exception.
        /// </summary>
        /// <param name="TransferName">Caption for the transfer.</param>
        public TransferRequestedException(string TransferName) => this.TransferName = TransferName ?? throw new ArgumentNullException(nameof(TransferName));
    }
}

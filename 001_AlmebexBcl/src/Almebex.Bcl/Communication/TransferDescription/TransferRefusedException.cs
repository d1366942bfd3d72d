using System;

namespace Almebex.Bcl.Communication.TransferDescription
{
    /// <summary>
    /// Exception type for denial of the listening side to accept a transfer.
    /// </summary>
    public class TransferRefusedException : Exception
    {
        /// <summary>
        /// Creates new instance of the exception.
        /// </summary>
        /// <param name="Message">Description of refusal.</param>
        public TransferRefusedException(string Message) : base(Message) { }
    }
}

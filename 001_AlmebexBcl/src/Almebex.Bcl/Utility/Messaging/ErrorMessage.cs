/*
 * Message that carries an exception to its consumers; the exception is required and may not be
 * null.
 */
using System;

namespace Almebex.Bcl.Utility.Messaging
{
    public class ErrorMessage : IMessage
    {
        public Exception Error { get; }

        public ErrorMessage(Exception Error)
        {
            this.Error = Error ?? throw new ArgumentNullException(nameof(Error));
        }
    }
}

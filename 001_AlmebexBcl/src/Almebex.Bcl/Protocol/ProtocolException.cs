using System;

namespace Almebex.Bcl.Protocol
{
    /// <summary>
    /// An exception thrown when the protocol was not followed.
    /// </summary>
    public class ProtocolException : Exception
    {
        /// <summary>
        /// Creates a ProtocolException with a message.
        /// </summary>
        /// <param name="Message">The message.</param>
        public ProtocolException(string Message) : base(Message) { }

        /// <summary>
        /// Creates a ProtocolException with a message and added information.
        /// </summary>
        /// <param name="Message">The message.</param>
        /// <param name="InnerException">The inner exception.</param>
        public ProtocolException(string Message, Exception InnerException) :
            base(Message, InnerException)
        {

        }
    }
}

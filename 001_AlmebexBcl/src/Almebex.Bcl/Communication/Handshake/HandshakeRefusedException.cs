using System;

namespace Almebex.Bcl.Communication.Handshake
{
    /// <summary>
    /// Indicates that the handshake was refused by the communicator.
    /// </summary>
    public class HandshakeRefusedException : Exception
    {
        /// <summary>
        /// Creates a new instance of this exception.
        /// </summary>
        /// <param name="Message">The associated error message.</param>
        public HandshakeRefusedException(string Message) : base(Message) { }
    }
}

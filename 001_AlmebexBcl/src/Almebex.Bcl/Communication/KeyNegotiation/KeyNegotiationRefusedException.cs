using System;

namespace Almebex.Bcl.Communication.KeyNegotiation
{
    /// <summary>
    ///     Exception triggered when the listening side refuses the key negotiation.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This exception is only thrown on the initiating side of the communications.
    /// The listening side directly get's <c>null</c> as return value for the cipher and the key exchange.
    /// </para>
    /// </remarks>
    public class KeyNegotiationRefusedException : Exception
    {
        /// <summary>
        ///     Creates a new <see cref="KeyNegotiationRefusedException"/>.
        /// </summary>
        /// <param name="Message">Exception message denoting the cause of this exception.</param>
        public KeyNegotiationRefusedException (string Message) : base (Message) { }
    }
}

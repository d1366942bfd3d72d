using Almebex.Bcl.Security.Utility;

namespace Almebex.Bcl.Security.Authentication
{
    /// <summary>
    /// The exception representing that a message's authenticity could not be proven.
    /// </summary>
    public class MessageAuthenticationFailedException : SecurityException
    {
        /// <summary>
        /// Creates a MessageAuthenticationFailedException.
        /// </summary>
        /// <param name="Message">The message explaining the exception.</param>
        public MessageAuthenticationFailedException(string Message) : base(Message) { }
    }
}

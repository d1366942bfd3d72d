using System;

namespace Almebex.Bcl.Communication.Handshake
{
    /// <summary>
    /// Indicates that the certificate is not trusted, or an identical certificate was already received from the communicator.
    /// </summary>
    public class UntrustedCertificateException : Exception
    {
        /// <summary>
        /// Whether the communication stage detected the problem locally.
        /// </summary>
        public bool IsLocallyUntrusted { get; }

        /// <summary>
        /// Creates a new instance of this exception, indicating a locally detected problem.
        /// </summary>
        /// <param name="Message">The associated error message.</param>
        public UntrustedCertificateException(string Message) : base(Message)
        {
            // The flag depends only on which constructor is used; this one marks the problem as
            // local.
            this.IsLocallyUntrusted = true;
        }

        /// <summary>
        /// Creates a new instance of this exception, indicating a remotely detected problem.
        /// </summary>
        /// <param name="Message">The associated error message.</param>
        public UntrustedCertificateException(string Message, Exception InnerException) : base(Message, InnerException)
        {
            // Marks the problem as remote even when InnerException is null, since the flag does
            // not look at the inner exception.
            this.IsLocallyUntrusted = false;
        }
    }
}

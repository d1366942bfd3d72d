using System;
using Almebex.Bcl.Utility;

namespace Almebex.Bcl.Security.Certificate
{
    /// <summary>
    /// Carries the certificate that failed. The constructors accept null, so Certificate may be
    /// null.
    /// </summary>
    public class InvalidCertificateException : Exception
    {
        /// <summary>
        /// Gets the invalid certificate.
        /// </summary>
        public ICertificate Certificate { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidCertificateException"/> class.
        /// </summary>
        /// <param name="Certificate">The invalid certificate.</param>
        /// <param name="Message">The exception message.</param>
        public InvalidCertificateException(ICertificate Certificate, string Message)
            : base(Message)
        {
            // Stored as given; a null certificate is not rejected.
            this.Certificate = Certificate;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidCertificateException"/> class.
        /// </summary>
        /// <param name="Certificate">The invalid certificate.</param>
        /// <param name="Message">The exception message.</param>
        /// <param name="Exception">An inner exception.</param>
        public InvalidCertificateException(ICertificate Certificate, string Message, Exception Exception)
            : base(Message, Exception)
        {
            // Both the certificate and the inner exception are kept so the cause stays available.
            this.Certificate = Certificate;
        }
    }
}

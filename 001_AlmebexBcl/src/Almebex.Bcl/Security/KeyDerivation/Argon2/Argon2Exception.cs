using System;

namespace Almebex.Bcl.Security.KeyDerivation.Argon2
{
    /// <summary>
    /// Exposes the Argon2Result so callers can branch on the code instead of parsing the message.
    /// </summary>
    public class Argon2Exception
        : Exception
    {
        /// <summary>
        /// Gets the error code.
        /// </summary>
        /// <value>The error code.</value>
        public Argon2Result ErrorCode
        {
            get;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Argon2Exception"/> class.
        /// </summary>
        /// <param name="ErrorCode">The error code.</param>
        public Argon2Exception(Argon2Result ErrorCode)
            : base("An error (" + ErrorCode.ToString() + ") has occured during an Argon2 operation.")
        {
            this.ErrorCode = ErrorCode;
        }
    }
}

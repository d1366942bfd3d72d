using System;

namespace Almebex.Cli.Common
{
    /// <summary>
    /// Exception thrown when password input was cancelled on purpose.
    /// </summary>
    public class PasswordInputCancelledException : Exception
    {
        /// <summary>
        /// Keeps the last failure that led to the user cancelling.
        /// </summary>
        public PasswordInputCancelledException(Exception InnerException) : base("Password input was cancelled by the user.", InnerException)
        {
        }
    }
}

/*
 * Exception that carries a message together with the underlying exception that caused it.
 */
using System;

namespace Almebex.Bcl.Utility
{
    public class InvalidDllException : Exception
    {
        public InvalidDllException(string Message, Exception Base) : base(Message, Base)
        {            
        }
    }
}

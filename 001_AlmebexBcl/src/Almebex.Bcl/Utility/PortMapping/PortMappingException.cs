/*
 * Exception raised when a port mapping cannot be managed, with an optional inner cause.
 */
using System;

namespace Almebex.Bcl.Utility.PortMapping
{
    public class PortMappingException : Exception
    {
        public PortMappingException(string Message) : base(Message)
        {            
        }

        public PortMappingException(string Message, Exception InnerException) : base(Message, InnerException)
        {
        }
    }
}

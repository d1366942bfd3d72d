/*
 * Exception carrying only a message and optional inner exception, adding no members of its own.
 */
using System;

namespace Almebex.Cli.Utility
{
    public class InformationalException : Exception
    {
        public InformationalException(string Message) : base(Message)
        { }


        public InformationalException(string Message, Exception InnerException) : base(Message, InnerException)
        { }
    }
}

/*
 * Signals a closed connection. NetworkReceiver treats it as a normal end of receiving, not a
 * fault.
 */
using System;

namespace Almebex.Bcl.Communication.Utility
{
	public class ConnectionClosedException : Exception
	{
		public ConnectionClosedException(string Message) : base(Message)
		{ }

		public ConnectionClosedException(string Message, Exception InnerException) : base(Message, InnerException)
		{ }
	}
}

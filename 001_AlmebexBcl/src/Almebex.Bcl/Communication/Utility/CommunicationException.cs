/*
 * Plain exception for communication failures, carrying only a message and an optional inner
 * exception.
 */
using System;

namespace Almebex.Bcl.Communication.Utility
{
	public class CommunicationException : Exception
	{
		public CommunicationException(string Message) : base(Message)
		{ }

		public CommunicationException(string Message, Exception InnerException) : base(Message, InnerException)
		{ }
	}
}

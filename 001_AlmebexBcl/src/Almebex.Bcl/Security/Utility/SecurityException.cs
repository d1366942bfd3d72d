using System;

namespace Almebex.Bcl.Security.Utility {
	/// <summary>
	/// An exception that represents a violation of SecurityPolicy.
	/// </summary>
	public class SecurityException : Exception {
		public SecurityException(string Message) : base(Message) {

		}

		/// <summary>
		/// Use this form when the violation was found by catching another exception, so it stays as
		/// InnerException.
		/// </summary>
		public SecurityException(string Message, Exception InnerException) : base(Message, InnerException) {

		}
	}
}

using System;

namespace Almebex.Bcl.Logging
{
	/// <summary>
	/// Arguments for a logging event.
	/// </summary>
	public class LoggingEventArgs : EventArgs
	{
		/// <summary>
		/// The logging message.
		/// </summary>
		public string Message { get; }

		/// <summary>
		/// The sender of this message.
		/// </summary>
		public object Sender { get; }

		/// <summary>
		/// The caller member name. Should be detected automatically by the runtime.
		/// </summary>
		public string CallerMemberName { get; }

		/// <summary>
		/// True if this logging entry has a stack trace.
		/// </summary>
		public bool HasStackTrace { get; }

		/// <summary>
		/// The stack trace that was created for this logging event.
		/// </summary>
		public string StackTrace { get; }

		/// <summary>
		/// True if this logging event has an error attached.
		/// </summary>
		public bool HasError { get; }

		/// <summary>
		/// The error is this logging event has one.
		/// </summary>
		public Exception Error { get; }

		/// <summary>
		/// The <see cref="LogLevel"/> of this <see cref="LoggingEventArgs"/>, representing the severity of the 
		/// logging message or error.
		/// </summary>
		public LogLevel Level { get; }

		/// <summary>
		/// Create a new set of <see cref="LoggingEventArgs"/>.
		/// </summary>
		/// <param name="Message">The logging message.</param>
		/// <param name="Sender">The sender of this message.</param>
		/// <param name="CallerMemberName">The caller member name. Should be detected automatically by the runtime.</param>
		/// <param name="Level">The <see cref="LogLevel"/> of this <see cref="LoggingEventArgs"/>, representing the severity of the 
		/// logging message or error.</param>
		public LoggingEventArgs(string Message, object Sender, string CallerMemberName, LogLevel Level)
		{
			// Message, Sender and the caller name are required in every constructor. An empty
			// string passes; only null throws. Level is an enum and is not checked.
			this.Message = Message ?? throw new ArgumentNullException(nameof(Message));
			this.Sender = Sender ?? throw new ArgumentNullException(nameof(Sender));
			this.CallerMemberName = CallerMemberName ?? throw new ArgumentNullException(nameof(CallerMemberName));
			this.Level = Level;
			// HasStackTrace and HasError are fixed by which constructor was chosen, so each is
			// true exactly when the matching property is non-null.
			HasStackTrace = false;
			HasError = false;
			Error = null;
			// Set explicitly so every property is assigned in each of the four constructors.
			StackTrace = null;
		}

		/// <summary>
		/// Create a new set of <see cref="LoggingEventArgs"/>.
		/// </summary>
		/// <param name="Message">The logging message.</param>
		/// <param name="Sender">The sender of this message.</param>
		/// <param name="CallerMemberName">The caller member name. Should be detected automatically by the runtime.</param>
		/// <param name="StackTrace">The stack trace that was created for this logging event. </param>
		/// <param name="Level">The <see cref="LogLevel"/> of this <see cref="LoggingEventArgs"/>, representing the severity of the 
		/// logging message or error.</param>
		public LoggingEventArgs(string Message, object Sender, string CallerMemberName, string StackTrace, LogLevel Level)
		{
			// This overload requires a stack trace, so Logger chooses it only when stack trace
			// capture is enabled.
			this.Message = Message ?? throw new ArgumentNullException(nameof(Message));
			this.Sender = Sender ?? throw new ArgumentNullException(nameof(Sender));
			this.CallerMemberName = CallerMemberName ?? throw new ArgumentNullException(nameof(CallerMemberName));
			this.StackTrace = StackTrace ?? throw new ArgumentNullException(nameof(StackTrace));
			this.Level = Level;
			HasStackTrace = true;
			HasError = false;
			Error = null;
		}

		/// <summary>
		/// Create a new set of <see cref="LoggingEventArgs"/>.
		/// </summary>
		/// <param name="Message">The logging message.</param>
		/// <param name="Sender">The sender of this message.</param>
		/// <param name="CallerMemberName">The caller member name. Should be detected automatically by the runtime.</param>
		/// <param name="Error">The error is this logging event has one.</param>
		/// <param name="Level">The <see cref="LogLevel"/> of this <see cref="LoggingEventArgs"/>, representing the severity of the 
		/// logging message or error.</param>
		public LoggingEventArgs(string Message, object Sender, string CallerMemberName, Exception Error, LogLevel Level)
		{
			this.Message = Message ?? throw new ArgumentNullException(nameof(Message));
			this.Sender = Sender ?? throw new ArgumentNullException(nameof(Sender));
			this.CallerMemberName = CallerMemberName ?? throw new ArgumentNullException(nameof(CallerMemberName));
			this.Level = Level;
			// A null error throws instead of being stored, so an event with HasError set always
			// carries an exception.
			this.Error = Error ?? throw new ArgumentNullException(nameof(Error));
			HasStackTrace = false;
			HasError = true;
			StackTrace = null;
		}

		/// <summary>
		/// Create a new set of <see cref="LoggingEventArgs"/>.
		/// </summary>
		/// <param name="Message">The logging message.</param>
		/// <param name="Sender">The sender of this message.</param>
		/// <param name="CallerMemberName">The caller member name. Should be detected automatically by the runtime.</param>
		/// <param name="StackTrace">The stack trace that was created for this logging event. </param>
		/// <param name="Error">The error is this logging event has one.</param>
		/// <param name="Level">The <see cref="LogLevel"/> of this <see cref="LoggingEventArgs"/>, representing the severity of the 
		/// logging message or error.</param>
		public LoggingEventArgs(string Message, object Sender, string CallerMemberName, string StackTrace, Exception Error, LogLevel Level)
		{
			// The combined form requires both a stack trace and an error. A null for either throws
			// rather than falling back to a narrower overload.
			this.Message = Message ?? throw new ArgumentNullException(nameof(Message));
			this.Sender = Sender ?? throw new ArgumentNullException(nameof(Sender));
			this.CallerMemberName = CallerMemberName ?? throw new ArgumentNullException(nameof(CallerMemberName));
			this.StackTrace = StackTrace ?? throw new ArgumentNullException(nameof(StackTrace));
			this.Level = Level;
			this.Error = Error ?? throw new ArgumentNullException(nameof(Error));
			HasStackTrace = true;
			HasError = true;
		}
	}
}

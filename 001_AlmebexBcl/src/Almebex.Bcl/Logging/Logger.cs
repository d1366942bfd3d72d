using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Almebex.Bcl.Logging
{
	/// <summary>
	/// A class that represents a global logger instance that is being used by all of the BCL.
	/// </summary>
	public static class Logger
	{
		/// <summary>
		/// The event that represents all occured loggings. Is null if nobody is subscribed to it.
		/// </summary>
		private static event EventHandler<LoggingEventArgs> LogEvent;

		/// <summary>
		/// True if information logging should be enabled.
		/// </summary>
		public static bool IsInformationLoggingEnabled { get; private set; }

		/// <summary>
		/// True if stack trace logging should be enabled.
		/// </summary>
		public static bool IsStackTraceLoggingEnabled { get; private set; }

		/// <summary>
		/// Runs once, on first use of Logger, so unobserved task exceptions are reported only after
		/// something has touched this class.
		/// </summary>
		static Logger()
		{
			IsInformationLoggingEnabled = false;
			IsStackTraceLoggingEnabled = false;
			// Logged as Error so it passes even while information logging is off. The caller name
			// is given explicitly, and the overload taking an exception flattens the
			// AggregateException it receives.
			TaskScheduler.UnobservedTaskException += (sender, e) => Log(sender, LogLevel.Error, "An unobserved exception occured", e.Exception, ".cctor");
		}

		/// <summary>
		/// Adds the specified callback to the event.
		/// </summary>
		/// <param name="Callback">The callback that should be added.</param>
		public static void AddCallback(EventHandler<LoggingEventArgs> Callback) => LogEvent += Callback ?? throw new ArgumentNullException(nameof(Callback));

		/// <summary>
		/// Removes the specified callback from the event.
		/// </summary>
		/// <param name="Callback">The callback that should be removed.</param>
		public static void RemoveCallback(EventHandler<LoggingEventArgs> Callback) => LogEvent -= Callback ?? throw new ArgumentNullException(nameof(Callback));

		/// <summary>
		/// Enables information logging, if not enabled already.
		/// Information logging should normally be disabled for performance reasons.
		/// </summary>
		public static void EnableInformationLogging() => IsInformationLoggingEnabled = true;

		/// <summary>
		/// Disables information logging if enabled.
		/// Information logging should normally be disabled for performance reasons.
		/// </summary>
		public static void DisableInformationLogging() => IsInformationLoggingEnabled = false;

		/// <summary>
		/// Enables stack trace logging, if not enabled already.
		/// Stack trace logging should normally be disabled due to security reasons, as
		/// it might contain account information that should not be transmitted to the public.
		/// </summary>
		public static void EnableStackTraceLogging() => IsStackTraceLoggingEnabled = true;

		/// <summary>
		/// Disables stack trace logging if enabled.
		/// Stack trace logging should normally be disabled due to security reasons, as
		/// it might contain account information that should not be transmitted to the public.
		/// </summary>
		public static void DisableStackTraceLogging() => IsStackTraceLoggingEnabled = false;

		/// <summary>
		/// Emits a logging. If the logging level is not enabled, it will silently fail.
		/// </summary>
		/// <param name="Sender">The sender instance of the logging.</param>
		/// <param name="Level">The logging level to emit.</param>
		/// <param name="Message">The message to send.</param>
		/// <param name="Caller">The caller name. Should be automatically detected.</param>
		public static void Log(object Sender, LogLevel Level, string Message, [CallerMemberName] string Caller = "")
        {
            // Only Information is gated; every other level always reaches subscribers. With no
            // subscriber the ?. skips building the event args, so nothing is allocated and null
            // arguments only throw once a callback is registered.
            if ((Level != LogLevel.Information || IsInformationLoggingEnabled))
            {
                // The stack trace is read only when enabled, and it includes the frames of Log
                // itself.
                if (IsStackTraceLoggingEnabled)
                {
                    // A callback that throws stops the later ones, and the exception propagates to
                    // the caller of Log.
                    LogEvent?.Invoke(Sender, new LoggingEventArgs(Message, Sender, Caller, Environment.StackTrace, Level));
                }
                else
                {
                    LogEvent?.Invoke(Sender, new LoggingEventArgs(Message, Sender, Caller, Level));
                }
            }
        }

		/// <summary>
		/// Emits a logging. If the logging level is not enabled, it will silently fail.
		/// </summary>
		/// <param name="Sender">The sender instance of the logging.</param>
		/// <param name="Level">The logging level to emit.</param>
		/// <param name="Message">The message to send.</param>
		/// <param name="Error">The <see cref="Exception"/> that represents this error.</param>
		/// <param name="Caller">The caller name. Should be automatically detected.</param>
		public static void Log(object Sender, LogLevel Level, string Message, Exception Error, [CallerMemberName] string Caller = "")
		{
			if ((Level != LogLevel.Information || IsInformationLoggingEnabled))
			{
				// Nested aggregates are collapsed into one level. An aggregate wrapping another
				// that holds two exceptions arrives with both as direct inner exceptions.
				if (Error is AggregateException aggregateException)
				{
					Error = aggregateException.Flatten();
				}
				if (IsStackTraceLoggingEnabled)
				{
					LogEvent?.Invoke(Sender, new LoggingEventArgs(Message, Sender, Caller, Environment.StackTrace, Error, Level));
				}
				else
				{
					LogEvent?.Invoke(Sender, new LoggingEventArgs(Message, Sender, Caller, Error, Level));
				}
			}
		}
	}
}

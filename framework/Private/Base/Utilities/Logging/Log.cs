/*
 * Every log line is built by the one private writer and sent to the System.Diagnostics.Trace
 * listeners; the public methods only pick the level label and, for info, debug and stack lines,
 * check the event's on flag first, which was fixed when the event's Init read the boot settings.
 */
using System;
using System.Diagnostics;

namespace Zentevik.EvvaVex.Private.Base.Utilities.Logging
{
	/// <summary>
	/// Writes log lines to the trace output. Errors, failures and warnings are always written; information,
	/// debug lines and stack traces only while their event is on.
	/// </summary>
	public static class Log
	{
		public static void LogNonRecoverableError(BaseLogEvent logEvent, string message)
		{
			Write("ERROR", logEvent, message, null);
		}

		public static void LogNonRecoverableError(BaseLogEvent logEvent, string message, Exception exception)
		{
			Write("ERROR", logEvent, message, exception);
		}

		public static void LogUserRecoverableError(BaseLogEvent logEvent, string message)
		{
			Write("USER ERROR", logEvent, message, null);
		}

		public static void LogFailed(BaseLogEvent logEvent, string message)
		{
			Write("FAILED", logEvent, message, null);
		}

		public static void LogWarning(BaseLogEvent logEvent, string message)
		{
			Write("WARNING", logEvent, message, null);
		}

		/// <summary>
		/// Writes an INFO line even while the event is off, unlike LogInfo below.
		/// </summary>
		public static void LogInfoAlways(BaseLogEvent logEvent, string message)
		{
			Write("INFO", logEvent, message, null);
		}

		public static void LogInfo(BaseLogEvent logEvent, string message)
		{
			if (logEvent.isOn)
				Write("INFO", logEvent, message, null);
		}

		public static void LogInfo(BaseLogEvent logEvent, string message, Exception exception)
		{
			if (logEvent.isOn)
				Write("INFO", logEvent, message, exception);
		}

		public static void LogDebug(BaseLogEvent logEvent, string message)
		{
			if (logEvent.isOn)
				Write("DEBUG", logEvent, message, null);
		}

		public static void LogDebug(BaseLogEvent logEvent, string message, Exception exception)
		{
			if (logEvent.isOn)
				Write("DEBUG", logEvent, message, exception);
		}

		public static void LogStackTrace(BaseLogEvent logEvent, Exception exception)
		{
			// The exception's own message serves as the message text; a null exception throws
			// here.
			if (logEvent.isOn)
				Write("STACK", logEvent, exception.Message, exception);
		}

		private static void Write(string level, BaseLogEvent logEvent, string message, Exception exception)
		{
			// The event prints as its OID, a dot, its number and its name, e.g. "[3.7 Loader]"; a
			// given exception follows on a new line as its ToString text, stack trace included.
			Trace.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " [" + logEvent + "] " + message
				+ (exception == null ? "" : Environment.NewLine + exception));
		}
	}
}

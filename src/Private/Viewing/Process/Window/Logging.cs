/*
 * Defines this namespace's log events as fixed instances under group id 10702, numbered 0 to 2;
 * the private constructor allows no other instances.
 */
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

namespace Zentevik.EvvaVex.Private.Viewing.Process.Window
{
	public sealed class LogEvent : BaseLogEvent
	{
		private const int OID = 10702;
		private LogEvent() : base() {}

		internal static readonly BaseLogEvent unknown = new LogEvent().Init(OID, 0, "UNKNOWN");

		internal static readonly BaseLogEvent fakeExportProcessing = new LogEvent().Init(OID, 1, "FAKE_EXPORT_PROCESSING");
		internal static readonly BaseLogEvent windowProcessing = new LogEvent().Init(OID, 2, "WINDOW_PROCESSING");
	}
}

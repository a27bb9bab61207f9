/*
 * Declares a fixed set of log events for the process cluster; each is built once through the
 * private constructor and Init, sharing the OID group value and taking its own code from 0 to 11
 * along with a name.
 */
using System.Xml.Serialization;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;

namespace Zentevik.EvvaVex.Private.Viewing.Process
{
	/// <summary>
	/// List of log-events for Zentevik.EvvaVex.Private.Viewing.Process cluster of codecs and converters
	/// </summary>
	public sealed class LogEvent :BaseLogEvent {

		// assigned to ZENNETO specific cID group
		private const int OID = 10410;

		/// <summary>
		/// Because this is private, only the static fields below can create instances, which keeps
		/// the list of events closed.
		/// </summary>
		private LogEvent() { }

		/// <summary>
		/// Code 0; LutConverter logs a non-recoverable error with this event when it cannot find an
		/// object type definition, just before throwing FailException.
		/// </summary>
		internal static readonly BaseLogEvent unknown = new LogEvent().Init(OID, 0, "UNKNOWN");
		internal static readonly BaseLogEvent zennetoProcessor = new LogEvent().Init(OID, 1, "ZENNETO_PROCESSOR");
		internal static readonly BaseLogEvent pixelProcessorDetails = new LogEvent().Init(OID, 2, "PIXEL_PROCESSOR_DETAILS");
		internal static readonly BaseLogEvent processing = new LogEvent().Init(OID, 3, "PROCESSING");
		internal static readonly BaseLogEvent singleProcessorDetails = new LogEvent().Init(OID, 4, "SINGLE_PROCESSOR_DETAILS");
		internal static readonly BaseLogEvent referenceConverter = new LogEvent().Init(OID, 5, "REFERENCE_CONVERTER");
		internal static readonly BaseLogEvent frameConverter = new LogEvent().Init(OID, 6, "FRAME_CONVERTER");
		internal static readonly BaseLogEvent psSplit = new LogEvent().Init(OID, 7, "PS_SPLIT");
		internal static readonly BaseLogEvent psJoin = new LogEvent().Init(OID, 8, "PS_JOIN");
		/// <summary>
		/// The logged name is PS_REPAIR, without the prefix that the field name carries.
		/// </summary>
		internal static readonly BaseLogEvent zennetoPsRepair = new LogEvent().Init(OID, 9, "PS_REPAIR");
		internal static readonly BaseLogEvent multiformatConverter = new LogEvent().Init(OID, 10, "MULTIFORMAT_CONVERTER");
		internal static readonly BaseLogEvent mppsProcessor = new LogEvent().Init(OID, 11, "MPPS_PROCESSOR");

	}

}

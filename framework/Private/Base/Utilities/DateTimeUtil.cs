using System;
using System.Globalization;

namespace Zentevik.EvvaVex.Private.Base.Utilities
{
	public class DateTimeUtil
	{
		private static readonly string[] DicomDateTimeFormats = { "yyyyMMdd", "yyyyMMddHH", "yyyyMMddHHmm", "yyyyMMddHHmmss",
			"yyyyMMddHHmmss.f", "yyyyMMddHHmmss.ff", "yyyyMMddHHmmss.fff", "yyyyMMddHHmmss.ffff", "yyyyMMddHHmmss.fffff", "yyyyMMddHHmmss.ffffff" };

		private readonly DateTime dateTime;

		/// <summary>
		/// The time a DICOM date followed by a DICOM time (as far as it is given) names; FormatException for any
		/// other text.
		/// </summary>
		public DateTimeUtil(string dicomDateTime)
		{
			dateTime = DateTime.ParseExact(dicomDateTime, DicomDateTimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None);
		}

		/// <summary>the time in milliseconds since 1 January 1970: later times are larger</summary>
		public long Time
		{
			get { return (long)(dateTime - new DateTime(1970, 1, 1)).TotalMilliseconds; }
		}

		/// <summary>
		/// The present local time as "yyyyMMddHHmmss.fff": DICOM date (8 characters) followed by DICOM time.
		/// </summary>
		public static string NowInMilliSeconds()
		{
			return DateTime.Now.ToString("yyyyMMddHHmmss.fff");
		}
	}
}

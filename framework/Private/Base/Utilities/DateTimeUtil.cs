using System;

namespace Zentevik.EvvaVex.Private.Base.Utilities
{
	public static class DateTimeUtil
	{
		/// <summary>
		/// The present local time as "yyyyMMddHHmmss.fff": DICOM date (8 characters) followed by DICOM time.
		/// </summary>
		public static string NowInMilliSeconds()
		{
			return DateTime.Now.ToString("yyyyMMddHHmmss.fff");
		}
	}
}

using System.Diagnostics;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log
{
	public static class JLog
	{
		/// <summary>writes an information line to the trace output</summary>
		public static string Info
		{
			set { Trace.WriteLine("INFO [JLog] " + value); }
		}
	}
}

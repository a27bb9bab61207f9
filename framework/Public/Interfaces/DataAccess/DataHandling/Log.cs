using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataHandling
{
	/// <summary>
	/// Texts for log lines and messages of data handling.
	/// </summary>
	public static class Log
	{
		public static class Msg
		{
			/// <summary>
			/// The text followed by a one-line description of the object it is about.
			/// </summary>
			public static string Format(string text, object context)
			{
				return text + " " + ObjectInfo.ToString(context);
			}
		}
	}
}

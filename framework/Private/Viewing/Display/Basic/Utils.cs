namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic
{
	public static class Utils
	{
		/// <summary>
		/// The identity of an object for log lines: its class and its identity hash.
		/// </summary>
		public static string Id(object anObject)
		{
			return Log.ObjectInfo.ToString(anObject);
		}
	}
}

using System.Runtime.CompilerServices;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Log
{
	public static class ObjectInfo
	{
		/// <summary>
		/// A one-line description of an object for diagnostics: its class and its identity.
		/// </summary>
		public static string ToString(object anObject)
		{
			if (anObject == null)
				return "null";
			return anObject.GetType().Name + "#" + RuntimeHelpers.GetHashCode(anObject).ToString("X8");
		}
	}
}

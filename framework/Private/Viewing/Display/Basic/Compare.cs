using System;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic
{
	public static class Compare
	{
		/// <summary>
		/// True when both strings are equal ignoring case, or both are null.
		/// </summary>
		public static bool EqualsIgnoreCase(string first, string second)
		{
			return String.Equals(first, second, StringComparison.OrdinalIgnoreCase);
		}
	}
}

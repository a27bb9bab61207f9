using System.Collections;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic
{
	/// <summary>
	/// A hash table by its product name: Add of a key present fails, reading a key absent gives null.
	/// </summary>
	public class HashMap : Hashtable
	{
	}
}

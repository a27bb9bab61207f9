using System;

namespace Zentevik.EvvaVex.Public.Exceptions
{
	/// <summary>
	/// Thrown for a failure that was already reported and handled where it arose: callers pass it on unchanged.
	/// </summary>
	public class AbsorbedException : Exception
	{
	}
}

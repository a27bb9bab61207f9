using System;

namespace Zentevik.EvvaVex.Public.Exceptions
{
	/// <summary>
	/// Thrown on a failure that was already reported where it happened; it ends the job without a further report.
	/// </summary>
	public class AbsorbedException : Exception
	{
		public AbsorbedException(string message) : base(message)
		{
		}
	}
}

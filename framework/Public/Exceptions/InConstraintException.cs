using System;

namespace Zentevik.EvvaVex.Public.Exceptions
{
	/// <summary>
	/// Thrown when data break a constraint they must keep, e.g. values that do not fit one another.
	/// </summary>
	public class InConstraintException : Exception
	{
		public InConstraintException(string message) : base(message)
		{
		}
	}
}

using System;

namespace Zentevik.EvvaVex.Public.Exceptions
{
	/// <summary>
	/// Thrown when an attribute that is read is not present.
	/// </summary>
	public class NotPresentException : Exception
	{
		public NotPresentException(string message) : base(message)
		{
		}
	}
}

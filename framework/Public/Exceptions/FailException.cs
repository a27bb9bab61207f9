using System;

namespace Zentevik.EvvaVex.Public.Exceptions
{
	/// <summary>
	/// Thrown when an operation fails.
	/// </summary>
	public class FailException : Exception
	{
		public FailException()
		{
		}

		public FailException(string message) : base(message)
		{
		}

		public FailException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}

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

		/// <summary>the code of the error that made the operation fail</summary>
		public int ErrorCode { get; set; }
	}
}

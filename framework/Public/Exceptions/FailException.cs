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

		/// <summary>a failure with the code of the error, one of the codes below</summary>
		public FailException(string message, Exception innerException, int errorCode) : base(message, innerException)
		{
			ErrorCode = errorCode;
		}

		/// <summary>error code: an image could not be processed for the transfer</summary>
		public const int IMAGE_SECONDARY_CAPTURE = 1;

		/// <summary>the code of the error that made the operation fail</summary>
		public int ErrorCode { get; set; }
	}
}

using System;

namespace Zentevik.EvvaVex.Public.Exceptions
{
	/// <summary>
	/// Thrown when a verification of the data fails; it ends the job instead of being absorbed.
	/// </summary>
	public class VerificationException : Exception
	{
		public VerificationException(string message) : base(message)
		{
		}
	}
}

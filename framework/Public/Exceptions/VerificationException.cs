using System;

namespace Zentevik.EvvaVex.Public.Exceptions
{
	/// <summary>
	/// Thrown when an object fails the checks made on it: callers pass it on unchanged.
	/// </summary>
	public class VerificationException : Exception
	{
	}
}

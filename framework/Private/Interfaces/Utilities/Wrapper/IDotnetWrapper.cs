namespace Zentevik.EvvaVex.Private.Interfaces.Utilities.Wrapper
{
	/// <summary>
	/// An object that wraps one of another runtime and writes through to it: whoever keeps such an object copies it.
	/// </summary>
	public interface IDotnetWrapper
	{
	}
}

namespace Zentevik.EvvaVex.Private.Interfaces.Process
{
	/// <summary>
	/// Processes the pixels of one image (or frame) for a transfer, with or without a presentation state.
	/// </summary>
	public interface ISingleImageProcessor
	{
	}
}

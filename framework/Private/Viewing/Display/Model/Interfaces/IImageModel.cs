using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.Pixel;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Model.Interfaces
{
	/// <summary>
	/// An image of the display: its pixels.
	/// </summary>
	public interface IImageModel
	{
		IPixMap PixMap { get; }
	}
}

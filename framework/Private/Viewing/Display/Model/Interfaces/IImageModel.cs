using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.Pixel;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Model.Interfaces
{
	/// <summary>
	/// An image of the display: its pixels and their kind.
	/// </summary>
	public interface IImageModel
	{
		IPixMap PixMap { get; }

		ImageType ImageType { get; }
	}
}

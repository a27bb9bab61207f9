using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.Pixel;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;
using Zentevik.EvvaVex.Private.Viewing.Display.Model.Interfaces;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Model
{
	/// <summary>
	/// An image of the display made of a pixel map.
	/// </summary>
	public class ImageModel : IImageModel
	{
		/// <summary>the model of the pixel map; imageType is its kind, true colour (the only kind there is)</summary>
		public ImageModel(IPixMap pixMap, ImageType imageType)
		{
			PixMap = pixMap;
		}

		public IPixMap PixMap { get; private set; }
	}
}

using System;
using System.Drawing;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.Pixel
{
	/// <summary>
	/// A map of pixels; disposing it frees them.
	/// </summary>
	public interface IPixMap : IDisposable
	{
		/// <summary>the pixels, with their resolution</summary>
		Bitmap Bitmap { get; }
	}
}

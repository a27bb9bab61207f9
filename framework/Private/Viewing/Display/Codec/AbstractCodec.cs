using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Codec
{
	/// <summary>
	/// A typed view that reads and writes the attributes of one data object.
	/// </summary>
	public abstract class AbstractCodec
	{
		private const uint PixelSpacingTag = 0x00280030u;
		private const int DoubleArrayKind = 14;
		private const int DSVr = 5;

		protected readonly IDataObject dataObject;

		protected AbstractCodec(IDataObject aDataObject)
		{
			dataObject = aDataObject;
		}

		/// <summary>the pixel spacing (row spacing, column spacing) in mm</summary>
		public double[] Spacing
		{
			set { ((IDataObjectWriteAccess)dataObject).SetDouble(PixelSpacingTag, DoubleArrayKind, DSVr, value); }
		}
	}
}

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
	/// <summary>
	/// The codec of a viewer's control model.
	/// </summary>
	public class ViewerControlCodec : Display.Codec.AbstractCodec
	{
		private const uint ViewModeTag = 0x200111B0u;
		private const uint BorderWidthTag = 0x200111B1u;

		public ViewerControlCodec(IDataObject controlModel) : base(controlModel)
		{
		}

		/// <summary>how the viewer renders, held as the mode's name in capitals</summary>
		public ViewMode ViewMode
		{
			set { DataItemsFactoryUtil.SetIString(dataObject, ViewModeTag, value.ToString().ToUpperInvariant()); }
		}

		/// <summary>the width in pixels of the border the viewer draws around its images</summary>
		public int BorderWidth
		{
			set { DataItemsFactoryUtil.SetIUInt16((IDataObjectWriteAccess)dataObject, BorderWidthTag, (ushort)value); }
		}
	}
}

using System.Linq;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
	/// <summary>
	/// The codec of the ZENNETO form of an object.
	/// </summary>
	public class ZENNETOCodec : DICOMCodec
	{
		private const uint DisplayedAreaSelectionSequenceTag = 0x0070005Au;

		public ZENNETOCodec(IDataObject aDataObject) : base(aDataObject)
		{
		}

		/// <summary>the displayed areas, written as the Displayed Area Selection Sequence</summary>
		public DisplayedArea[] DisplayedAreas
		{
			set { SetObjectArray(DisplayedAreaSelectionSequenceTag, value.Select(area => area.ToDataObject()).ToArray()); }
		}
	}
}

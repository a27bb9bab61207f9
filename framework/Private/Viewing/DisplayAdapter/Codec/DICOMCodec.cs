using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
	/// <summary>
	/// The codec of the DICOM form of an object.
	/// </summary>
	public class DICOMCodec : Display.Codec.AbstractCodec
	{
		private const int DataObjectArrayKind = 20;
		private const int SQVr = 17;

		/// <summary>true while lookups may reach beyond the object's own attributes</summary>
		protected bool recursion = true;

		public DICOMCodec(IDataObject aDataObject) : base(aDataObject)
		{
		}

		public IDataObject DataObject
		{
			get { return dataObject; }
		}

		/// <summary>
		/// Restricts the codec to the object's own attributes.
		/// </summary>
		public void DisableRecursion()
		{
			recursion = false;
		}

		public string SOPClassUID
		{
			set { DataItemsFactoryUtil.SetIString(dataObject, DataSetTags.SOP_CLASS_UID, value); }
		}

		public void SetObjectArray(uint tag, IDataObject[] items)
		{
			((IDataObjectWriteAccess)dataObject).SetDataObject(tag, DataObjectArrayKind, SQVr, items);
		}
	}
}

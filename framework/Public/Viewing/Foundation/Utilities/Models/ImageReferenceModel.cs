/*
 * Wraps an image reference object and reads and writes its referenced class and instance uids, its
 * repository object id and its frame numbers as tagged attributes. The uids go through the base
 * GetString and SetString. The roid and the frame numbers are written through
 * IDataObjectWriteAccess, each with its own representation and VR.
 */
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataAttribute;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

namespace Zentevik.EvvaVex.Public.Viewing.Foundation.Utilities.Models
{
	public class ImageReferenceModel : DataObjectModel
	{
		private const uint ReferencedSopClassUidTag = 0x00081150u;
		private const uint ReferencedSopInstanceUidTag = 0x00081155u;
		private const uint ReferencedFrameNumberTag = 0x00081160u;
		private const uint ReferencedRoidTag = 0x10011002u;

		protected internal override string ObjectType
		{
			// DataObjectModelFactory checks wrapped objects against this type and creates new ones
			// as it.
			get { return "ImageReference"; }
		}

		public string ReferencedSopClassUid
		{
			get { return GetString(ReferencedSopClassUidTag); }
			set { SetString(ReferencedSopClassUidTag, value); }
		}

		public string ReferencedSopInstanceUid
		{
			get { return GetString(ReferencedSopInstanceUidTag); }
			set { SetString(ReferencedSopInstanceUidTag, value); }
		}

		/// <summary>the repository object id of the referenced image</summary>
		public string ReferencedRoid
		{
			get { return GetString(ReferencedRoidTag); }
			// Written as a one-value array with the data-roid representation, but read back as a
			// plain string by GetString.
			set { ((IDataObjectWriteAccess)DataObject).SetDataROID(ReferencedRoidTag, AttributeRepresentation.DataRoid, AttributeVr.LT, new[] { value }); }
		}

		/// <summary>the referenced frames, null when the whole image is referenced</summary>
		public int[] ReferencedFrameNumber
		{
			get { return DAIUtil.GetInt32ArrayValue(DataObject, ReferencedFrameNumberTag); }
			// Stored as an Int32Array with VR IS, so one attribute holds several frame numbers.
			set { ((IDataObjectWriteAccess)DataObject).SetInt32(ReferencedFrameNumberTag, ValueKind.Int32Array, AttributeVr.IS, value); }
		}
	}
}

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
	/// <summary>
	/// Gives the objects an export changes their new instance UIDs.
	/// </summary>
	public class UIDManager
	{
		/// <summary>
		/// Gives the object a new SOP Instance UID, whatever it had.
		/// </summary>
		public void AssignInstanceUIDAlways(IDataObject dataObject)
		{
			DataItemsFactoryUtil.SetIString(dataObject, DataSetTags.SOP_INSTANCE_UID, DicomUIDGenerator.DicomUID);
		}
	}
}

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository
{
	/// <summary>
	/// A source that streams data objects (a DICOM peer, a media reader): parents before their children.
	/// </summary>
	public interface IDataSourceConnection
	{
		/// <summary>
		/// The next object, null at the end. parentSequenceNumber is the number (counted from 1 in the order of the
		/// stream) of the object's parent, 0 for a topmost object; transferControl is the source's transfer control
		/// (0 ok, 1 ok and the last object of its parent, 2 not ok: try again after the others).
		/// </summary>
		IDataObject PullObject(ref int parentSequenceNumber, ref int transferControl);
	}
}

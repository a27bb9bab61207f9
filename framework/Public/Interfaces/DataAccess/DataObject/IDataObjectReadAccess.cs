namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	/// <summary>
	/// Typed reads; an absent attribute throws NotPresentException.
	/// </summary>
	public interface IDataObjectReadAccess : IDataObject
	{
		string[] GetString(uint tag);

		/// <summary>the items of a sequence: the stored items themselves, not copies</summary>
		IDataObject[] GetDataObject(uint tag);
	}
}

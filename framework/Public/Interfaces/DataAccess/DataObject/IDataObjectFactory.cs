namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	/// <summary>
	/// Makes new, empty data objects of a type of the data dictionary.
	/// </summary>
	public interface IDataObjectFactory
	{
		IDataObject CreateDataObject(string objectType);
	}
}

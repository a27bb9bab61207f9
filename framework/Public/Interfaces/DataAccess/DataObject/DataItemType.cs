namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	/// <summary>
	/// The type of the values an attribute holds.
	/// </summary>
	public enum DataItemType
	{
		Int32,
		DataObject
	}
}

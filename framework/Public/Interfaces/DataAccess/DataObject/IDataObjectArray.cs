namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	/// <summary>
	/// The value of a sequence attribute: its items.
	/// </summary>
	public interface IDataObjectArray : IDataAttributeValue
	{
		/// <summary>the item itself, not a copy</summary>
		IDataObject get_Element(int index);
	}
}

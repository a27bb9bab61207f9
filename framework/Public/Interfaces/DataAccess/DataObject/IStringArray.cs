namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	/// <summary>
	/// The value of a string attribute.
	/// </summary>
	public interface IStringArray : IDataAttributeValue
	{
	}
}

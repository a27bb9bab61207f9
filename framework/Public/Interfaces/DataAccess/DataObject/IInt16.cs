namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	/// <summary>
	/// The value of a single-valued signed short attribute.
	/// </summary>
	public interface IInt16 : IDataAttributeValue
	{
		short Value { get; }
	}
}

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	/// <summary>
	/// The value of an attribute holding 16-bit signed integers.
	/// </summary>
	public interface IInt16Array : IDataAttributeValue
	{
		short this[int index] { get; }
	}
}

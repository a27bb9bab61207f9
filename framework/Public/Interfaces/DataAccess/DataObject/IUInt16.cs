namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	/// <summary>
	/// The value of an attribute holding one 16-bit unsigned integer.
	/// </summary>
	public interface IUInt16 : IDataAttributeValue
	{
		ushort Value { get; }
	}
}

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	/// <summary>
	/// The value of an attribute holding one 32-bit unsigned integer.
	/// </summary>
	public interface IUInt32 : IDataAttributeValue
	{
		uint Value { get; }
	}
}

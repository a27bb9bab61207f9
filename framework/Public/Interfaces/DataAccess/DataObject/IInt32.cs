namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	/// <summary>
	/// The value of an attribute holding one 32-bit signed integer.
	/// </summary>
	public interface IInt32 : IDataAttributeValue
	{
		int Value { get; }
	}
}

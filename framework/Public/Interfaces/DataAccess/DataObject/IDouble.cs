namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	/// <summary>
	/// The value of an attribute holding one floating-point number.
	/// </summary>
	public interface IDouble : IDataAttributeValue
	{
		double Value { get; }
	}
}

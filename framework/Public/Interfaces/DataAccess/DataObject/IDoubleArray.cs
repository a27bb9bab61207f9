namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	/// <summary>
	/// The value of an attribute holding floating-point numbers.
	/// </summary>
	public interface IDoubleArray : IDataAttributeValue
	{
		double this[int index] { get; }
	}
}

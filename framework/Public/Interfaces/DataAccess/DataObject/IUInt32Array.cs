namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	/// <summary>
	/// The value of an attribute holding 32-bit unsigned integers.
	/// </summary>
	public interface IUInt32Array : IDataAttributeValue
	{
		/// <summary>the elements from first to last, both included</summary>
		uint[] GetElementsRange(int first, int last);
	}
}

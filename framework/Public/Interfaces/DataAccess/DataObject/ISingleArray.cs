namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	/// <summary>
	/// The value of a float attribute.
	/// </summary>
	public interface ISingleArray : IDataAttributeValue
	{
		/// <summary>the number of values</summary>
		int Capacity { get; }

		/// <summary>the values from first to last, both included</summary>
		float[] GetElementsRange(int first, int last);
	}
}

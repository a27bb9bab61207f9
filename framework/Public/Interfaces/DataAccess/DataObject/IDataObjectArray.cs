namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	/// <summary>
	/// The value of a sequence attribute: its items.
	/// </summary>
	public interface IDataObjectArray : IDataAttributeValue
	{
		/// <summary>the number of items</summary>
		int Capacity { get; }

		/// <summary>the item at the index, the stored item itself</summary>
		IDataObject get_Element(int index);

		/// <summary>the same as get_Element</summary>
		IDataObject GetElement(int index);

		void set_Element(int index, IDataObject item);

		/// <summary>the same as set_Element</summary>
		void SetElement(int index, IDataObject item);

		/// <summary>the item itself, not a copy</summary>
		IDataObject this[int index] { get; }

		/// <summary>makes the sequence hold size empty places</summary>
		void Init(int size);

		/// <summary>the items from first to last, both included</summary>
		IDataObject[] GetElementsRange(int first, int last);
	}
}

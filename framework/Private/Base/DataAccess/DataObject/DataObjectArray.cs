using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
	/// <summary>
	/// The items of a sequence. The items are held, not copied: a change to an item is seen through its parent.
	/// </summary>
	public class DataObjectArray : ArrayValue<IDataObject>, IDataObjectArray
	{
		public DataObjectArray(IDataObject[] theValues) : base(theValues)
		{
		}

		/// <summary>
		/// The number of items: the places holding one. After Init(size) it counts only the places set since.
		/// </summary>
		public override int NrOfElements
		{
			get { return System.Array.FindAll(Values, item => item != null).Length; }
		}

		public IDataObject GetElement(int index)
		{
			return get_Element(index);
		}

		public void SetElement(int index, IDataObject item)
		{
			set_Element(index, item);
		}
	}
}

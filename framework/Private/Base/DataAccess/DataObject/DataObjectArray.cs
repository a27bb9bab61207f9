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

		public IDataObject get_Element(int index)
		{
			return Values[index];
		}
	}
}

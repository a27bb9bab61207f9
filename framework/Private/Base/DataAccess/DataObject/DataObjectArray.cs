using System;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
	/// <summary>
	/// The items of a sequence. The items are held, not copied: a change to an item is seen through its parent.
	/// </summary>
	public class DataObjectArray : AttributeValue, IDataObjectArray
	{
		private readonly IDataObject[] values;

		public DataObjectArray(IDataObject[] theValues)
		{
			values = theValues ?? new IDataObject[0];
		}

		public IDataObject[] Values
		{
			get { return values; }
		}

		public override Array Elements
		{
			get { return values; }
		}
	}
}

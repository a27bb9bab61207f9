using System;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
	/// <summary>
	/// The value of an attribute: the stored elements of one kind.
	/// </summary>
	public abstract class AttributeValue : IDataAttributeValue
	{
		public abstract Array Elements { get; }

		public int NrOfElements
		{
			get { return Elements.Length; }
		}

		/// <summary>
		/// A zero-length value of the kind given by the value-kind code.
		/// </summary>
		internal static AttributeValue Empty(int valueKind)
		{
			switch (valueKind)
			{
				case ValueKind.DataObjectArray:
					return new DataObjectArray(new IDataObject[0]);
				default:
					return new StringArray(new string[0]);
			}
		}
	}
}

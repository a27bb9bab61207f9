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

		public virtual int NrOfElements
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
				case ValueKind.UInt16:
				case ValueKind.UInt16Array:
					return new UInt16Array(null);
				case ValueKind.Int32:
				case ValueKind.Int32Array:
					return new Int32Array(null);
				case ValueKind.Double:
				case ValueKind.DoubleArray:
					return new DoubleArray(null);
				case ValueKind.DataObjectArray:
					return new DataObjectArray(null);
				default:
					return new StringArray(null);
			}
		}
	}
}

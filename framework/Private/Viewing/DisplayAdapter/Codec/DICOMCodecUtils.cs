using System;
using System.Linq;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec
{
	public static class DICOMCodecUtils
	{
		/// <summary>
		/// A deep copy of the attribute: sequence items are copied too.
		/// </summary>
		public static IDataAttribute CopyDataAttribute(IDataAttribute dataAttribute)
		{
			DataAttribute attribute = (DataAttribute)dataAttribute;
			return new DataAttribute(attribute.Tag, attribute.ValueKind, attribute.Vr, CopyValue(attribute.Value));
		}

		private static AttributeValue CopyValue(AttributeValue value)
		{
			if (value == null)
				return null;
			DataObjectArray items = value as DataObjectArray;
			if (items != null)
				return new DataObjectArray(items.Values.Select(CopyDataObject).ToArray());
			return (AttributeValue)Activator.CreateInstance(value.GetType(), value.Elements.Clone());
		}

		private static IDataObject CopyDataObject(IDataObject item)
		{
			DataObject copy = new DataObject();
			copy.Init(item.Type);
			foreach (uint tag in item.AttributeTags)
				copy.AddAttribute(CopyDataAttribute(item.GetAttribute(tag)));
			return copy;
		}
	}
}

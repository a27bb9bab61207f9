using System;
using System.Linq;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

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

		/// <summary>
		/// Replaces, in the object and in the items of its sequences at any depth, every value of the tag that equals
		/// oldValue (element by element) by a copy of newValue.
		/// </summary>
		public static void ReplaceAll(IDataObject dataObject, uint tag, IDataAttributeValue oldValue, IDataAttributeValue newValue)
		{
			foreach (uint attributeTag in dataObject.AttributeTags)
			{
				DataAttribute attribute = (DataAttribute)dataObject.GetAttribute(attributeTag);
				DataObjectArray items = attribute.Value as DataObjectArray;
				if (items != null)
				{
					foreach (IDataObject item in items.Values)
						ReplaceAll(item, tag, oldValue, newValue);
				}
				else if (attributeTag == tag
					&& attribute.Value.Elements.Cast<object>().SequenceEqual(((AttributeValue)oldValue).Elements.Cast<object>()))
				{
					((IDataObjectModify)dataObject).AddAttribute(new DataAttribute(tag, attribute.ValueKind, attribute.Vr,
						CopyValue((AttributeValue)newValue)));
				}
			}
		}

		/// <summary>
		/// A new sequence value with the items of the sequence but the one given (the same object, not an equal one).
		/// </summary>
		public static IDataObjectArray RemoveFromObjectArray(IDataObjectArray sequence, IDataObject item)
		{
			return new DataObjectArray(((DataObjectArray)sequence).Values.Where(element => !ReferenceEquals(element, item)).ToArray());
		}

		/// <summary>
		/// A deep copy of the data object, for the broker context named.
		/// </summary>
		public static IDataObject DeepCopyDataObject(IDataObject dataObject, string brokerContext)
		{
			return DataItemsFactoryUtil.CopyDataObject(dataObject);
		}

		/// <summary>
		/// True when one of the objects holds the tag. With all, true only when every object holds it; with
		/// nested, the items of their sequences are searched too.
		/// </summary>
		public static bool HasAttribute(IDataObject[] dataObjects, uint tag, bool all, bool nested)
		{
			Func<IDataObject, bool> holds = null;
			holds = item => item.HasAttribute(tag) || nested && item.AttributeTags
				.Select(itemTag => item.GetAttributeValue(itemTag) as DataObjectArray)
				.Any(items => items != null && items.Values.Any(holds));
			return all ? dataObjects.All(holds) : dataObjects.Any(holds);
		}

		private static AttributeValue CopyValue(AttributeValue value)
		{
			if (value == null)
				return null;
			DataObjectArray items = value as DataObjectArray;
			if (items != null)
				return new DataObjectArray(items.Values.Select(DataItemsFactoryUtil.CopyDataObject).ToArray());
			return (AttributeValue)Activator.CreateInstance(value.GetType(), value.Elements.Clone());
		}
	}
}

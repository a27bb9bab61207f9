using System.Collections.Generic;
using System.Linq;

using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
	/// <summary>
	/// The data object: a typed set of attributes kept in tag order.
	/// </summary>
	public class DataObject : IDataObjectReadAccess, IDataObjectWriteAccess, IDataObjectAttributeModify, IPkgDataObject
	{
		private readonly SortedDictionary<uint, DataAttribute> attributes = new SortedDictionary<uint, DataAttribute>();

		public string Type { get; set; }

		public int NumberOfAttributes
		{
			get { return attributes.Count; }
		}

		public uint[] AttributeTags
		{
			get { return attributes.Keys.ToArray(); }
		}

		public virtual void Init(string objectType)
		{
			Type = objectType;
		}

		public bool IsKindOfType(string objectType)
		{
			return Type == objectType;
		}

		public bool HasAttribute(uint tag)
		{
			return attributes.ContainsKey(tag);
		}

		public string[] GetString(uint tag)
		{
			return ((StringArray)GetPresentValue(tag)).Values;
		}

		public IDataObject[] GetDataObject(uint tag)
		{
			return ((DataObjectArray)GetPresentValue(tag)).Values;
		}

		public void RemoveTag(uint tag)
		{
			attributes.Remove(tag);
		}

		public void SetString(uint tag, int valueKind, int vr, string[] values)
		{
			SetAttribute(new DataAttribute(tag, valueKind, vr, new StringArray(values)));
		}

		public void SetDataObject(uint tag, int valueKind, int vr, IDataObject[] values)
		{
			SetAttribute(new DataAttribute(tag, valueKind, vr, new DataObjectArray(values)));
		}

		public void SetAttributeNoValue(uint tag, int valueKind, int vr)
		{
			SetAttribute(new DataAttribute(tag, valueKind, vr, AttributeValue.Empty(valueKind)));
		}

		/// <summary>
		/// The attribute under the tag, or null.
		/// </summary>
		public DataAttribute FindAttribute(uint tag)
		{
			DataAttribute attribute;
			return attributes.TryGetValue(tag, out attribute) ? attribute : null;
		}

		/// <summary>
		/// Adds the attribute, replacing one with the same tag.
		/// </summary>
		public void SetAttribute(DataAttribute attribute)
		{
			attributes[attribute.Tag] = attribute;
		}

		private AttributeValue GetPresentValue(uint tag)
		{
			DataAttribute attribute = FindAttribute(tag);
			if (attribute == null)
				throw new NotPresentException(string.Format("attribute {0:X8} is not present", tag));
			return attribute.Value;
		}
	}
}

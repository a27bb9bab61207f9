/*
 * Keeps a data object's attributes in a dictionary sorted by tag and its children in a list whose
 * Parent links are set by AddChild. All setters and AddAttribute end in SetAttribute, which
 * replaces any attribute with the same tag. Every typed getter goes through GetValues, which
 * returns the stored array when its element type matches and otherwise converts element by
 * element. InitFrom rebuilds the attributes from another object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.Dictionary;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
	/// <summary>
	/// The data object: a typed set of attributes kept in tag order.
	/// </summary>
	public class DataObject : IDataObjectReadAccess, IDataObjectWriteAccess, IDataObjectModify, IDataObjectAttributeModify, IPkgDataObject,
		IHierarchicalDataObject, IPersistentDataObject, IHierarchicalDataObjectModify, IPersistentDataObjectInit
	{
		/// <summary>
		/// Sorting by tag makes AttributeTags come out in ascending tag order and keeps one
		/// attribute per tag.
		/// </summary>
		private readonly SortedDictionary<uint, DataAttribute> attributes = new SortedDictionary<uint, DataAttribute>();
		private readonly List<IDataObject> children = new List<IDataObject>();

		public string Type { get; set; }

		public IHierarchicalDataObject Parent { get; set; }

		public IList Children
		{
			// This is the live list, so items added through it get no Parent, unlike AddChild.
			get { return children; }
		}

		public int NumberOfChildren
		{
			get { return children.Count; }
		}

		public string ROID { get; set; }

		/// <summary>
		/// A local object holds all it has: there is nothing to fetch. Objects of a repository fetch their children.
		/// </summary>
		public virtual void Load()
		{
		}

		/// <summary>
		/// Adds the object one level down and makes this object its parent.
		/// </summary>
		public void AddChild(DataObject child)
		{
			// Parent is set before the add; a child already under another object also stays in
			// that object's list.
			child.Parent = this;
			children.Add(child);
		}

		public int NumberOfAttributes
		{
			get { return attributes.Count; }
		}

		public uint[] AttributeTags
		{
			// This is a copy of the keys in ascending order, so attributes may be set or removed
			// while looping over it.
			get { return attributes.Keys.ToArray(); }
		}

		public virtual void Init(string objectType)
		{
			Type = objectType;
		}

		public void InitFrom(IDataObject source)
		{
			// Type is taken from source and the old attributes are dropped, while children, Parent
			// and ROID stay as they were.
			Init(source.Type);
			attributes.Clear();
			foreach (uint tag in source.AttributeTags)
				AddAttribute(DICOMCodecUtils.CopyDataAttribute(source.GetAttribute(tag)));
		}

		public bool IsKindOfType(string objectType)
		{
			return Dictionary.ZENNETODictionary.IsKindOf(Type, objectType);
		}

		public bool HasAttribute(uint tag)
		{
			return attributes.ContainsKey(tag);
		}

		public IDataAttribute GetAttribute(uint tag)
		{
			return FindAttribute(tag);
		}

		public IDataAttributeValue GetAttributeValue(uint tag)
		{
			DataAttribute attribute = FindAttribute(tag);
			// Unlike the typed getters, an absent attribute gives null here rather than
			// NotPresentException.
			return attribute == null ? null : attribute.Value;
		}

		public string[] GetString(uint tag)
		{
			return GetValues<string>(tag);
		}

		public double[] GetDouble(uint tag)
		{
			return GetValues<double>(tag);
		}

		public short[] GetInt16(uint tag)
		{
			return GetValues<short>(tag);
		}

		public ushort[] GetUInt16(uint tag)
		{
			return GetValues<ushort>(tag);
		}

		public int[] GetInt32(uint tag)
		{
			return GetValues<int>(tag);
		}

		public uint[] GetUInt32(uint tag)
		{
			return GetValues<uint>(tag);
		}

		public long[] GetInt64(uint tag)
		{
			return GetValues<long>(tag);
		}

		public float[] GetSingle(uint tag)
		{
			return GetValues<float>(tag);
		}

		public string[] GetDataROID(uint tag)
		{
			// SetDataROID stores ROIDs as strings, so this reads them the way GetString does.
			return GetValues<string>(tag);
		}

		public IDataObject[] GetDataObject(uint tag)
		{
			return GetValues<IDataObject>(tag);
		}

		public void RemoveTag(uint tag)
		{
			attributes.Remove(tag);
		}

		public void SetString(uint tag, int valueKind, int vr, string[] values)
		{
			SetAttribute(new DataAttribute(tag, valueKind, vr, new StringArray(values)));
		}

		public void SetString(uint tag, DICOMVR vr, string[] values)
		{
			SetString(tag, ValueKind.StringArray, (int)vr, values);
		}

		public void SetDataROID(uint tag, int valueKind, int vr, string[] roids)
		{
			SetAttribute(new DataAttribute(tag, valueKind, vr, new StringArray(roids)));
		}

		public void SetUInt16(uint tag, int valueKind, int vr, ushort[] values)
		{
			SetAttribute(new DataAttribute(tag, valueKind, vr, new UInt16Array(values)));
		}

		public void SetInt16(uint tag, int valueKind, int vr, short[] values)
		{
			SetAttribute(new DataAttribute(tag, valueKind, vr, new Int16Array(values)));
		}

		public void SetInt32(uint tag, int valueKind, int vr, int[] values)
		{
			SetAttribute(new DataAttribute(tag, valueKind, vr, new Int32Array(values)));
		}

		public void SetInt32(uint tag, ValueMultiplicity multiplicity, DataItemType itemType, int[] values)
		{
			// Multiplicity one gives kind Int32 and anything else Int32Array; the VR comes from
			// the dictionary by tag.
			SetInt32(tag, multiplicity == ValueMultiplicity.ValueMultiplicityOne ? ValueKind.Int32 : ValueKind.Int32Array,
				Dictionary.ZENNETODictionary.GetVr(tag), values);
		}

		public void SetUInt32(uint tag, int valueKind, int vr, uint[] values)
		{
			SetAttribute(new DataAttribute(tag, valueKind, vr, new UInt32Array(values)));
		}

		public void SetDouble(uint tag, int valueKind, int vr, double[] values)
		{
			SetAttribute(new DataAttribute(tag, valueKind, vr, new DoubleArray(values)));
		}

		public void SetDataObject(uint tag, int valueKind, int vr, IDataObject[] values)
		{
			SetAttribute(new DataAttribute(tag, valueKind, vr, new DataObjectArray(values)));
		}

		public void SetDataObject(uint tag, DICOMVR vr, uint obTypeVR, IDataObject[] values)
		{
			SetDataObject(tag, ValueKind.DataObjectArray, (int)vr, values);
		}

		public void SetDataObject(uint tag, ValueMultiplicity multiplicity, DataItemType itemType, IDataObject[] values)
		{
			// The items are always stored as SQ with kind DataObjectArray, whatever multiplicity
			// is given.
			SetDataObject(tag, DICOMVR.SQ, 0, values);
		}

		public void SetAttributeNoValue(uint tag, int valueKind, int vr)
		{
			// Empty gives a zero-length value, not null, so GetValues returns an empty array. For
			// example, kind UInt16 gives a UInt16Array with no elements, and GetUInt16 returns
			// ushort[0].
			SetAttribute(new DataAttribute(tag, valueKind, vr, AttributeValue.Empty(valueKind)));
		}

		public void SetAttributeValue(uint tag, int valueKind, int vr, IDataAttributeValue value)
		{
			// value must be an AttributeValue; any other IDataAttributeValue throws
			// InvalidCastException.
			SetAttribute(new DataAttribute(tag, valueKind, vr, (AttributeValue)value));
		}

		public void AddAttribute(IDataAttribute attribute)
		{
			// The same cast applies here: only a DataAttribute can be added.
			SetAttribute((DataAttribute)attribute);
		}

		/// <summary>
		/// The attribute under the tag, or null.
		/// </summary>
		public DataAttribute FindAttribute(uint tag)
		{
			DataAttribute attribute;
			return attributes.TryGetValue(tag, out attribute) ? attribute : null;
		}

		private void SetAttribute(DataAttribute attribute)
		{
			// The indexer replaces an attribute of the same tag, so the last set wins.
			attributes[attribute.Tag] = attribute;
		}

		/// <summary>
		/// The values as the type asked for; an absent attribute throws NotPresentException, one without a value
		/// (set to null) gives null.
		/// </summary>
		public T[] GetValues<T>(uint tag)
		{
			DataAttribute attribute = FindAttribute(tag);
			if (attribute == null)
				throw new NotPresentException(string.Format("attribute {0:X8} is not present", tag));
			// The typed setters always wrap an array, so a null value comes only through
			// SetAttributeValue or AddAttribute.
			if (attribute.Value == null)
				return null;
			ArrayValue<T> value = attribute.Value as ArrayValue<T>;
			if (value != null)
				return value.Values;
			// a number held in its DICOM string form (DS, IS) or in another number type
			return attribute.Value.Elements.Cast<object>()
				.Select(element => (T)Convert.ChangeType(element, typeof(T), CultureInfo.InvariantCulture)).ToArray();
		}
	}
}

using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.Dictionary;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
	/// <summary>
	/// Typed reads that tolerate a null object and an absent attribute: they give null, or 0 for numbers.
	/// </summary>
	public static class DAIUtil
	{
		/// <summary>the items of the sequence, the stored items themselves; null when absent</summary>
		public static IDataObject[] GetDataObjectArrayValue(IDataObject dataObject, uint tag)
		{
			return dataObject != null && dataObject.HasAttribute(tag) ? ((IDataObjectReadAccess)dataObject).GetDataObject(tag) : null;
		}

		/// <summary>sets the sequence items, creating or replacing the attribute</summary>
		public static void SetDataObjectArrayValue(IDataObject dataObject, uint tag, IDataObject[] items)
		{
			DataItemsFactoryUtil.SetIDataObjectArray((IDataObjectWriteAccess)dataObject, tag, items);
		}

		/// <summary>the object itself or the nearest object above it (Parent) that has the attribute, null when none has</summary>
		public static IDataObject FindTagInHierarchy(IDataObject dataObject, uint tag)
		{
			while (dataObject != null && !dataObject.HasAttribute(tag))
				dataObject = (dataObject as IHierarchicalDataObject)?.Parent;
			return dataObject;
		}

		/// <summary>the value as stored, null when absent</summary>
		public static IDataAttributeValue GetAttributeValue(IDataObject dataObject, uint tag)
		{
			return dataObject == null ? null : dataObject.GetAttributeValue(tag);
		}

		/// <summary>the whole attribute, null when absent</summary>
		public static IDataAttribute GetAttribute(IDataObject dataObject, uint tag)
		{
			return dataObject == null ? null : dataObject.GetAttribute(tag);
		}

		/// <summary>the values as integers, null when absent</summary>
		public static int[] GetInt32ArrayValue(IDataObject dataObject, uint tag)
		{
			return AllValues<int>(dataObject, tag);
		}

		/// <summary>the values as floating-point numbers, null when absent</summary>
		public static double[] GetDoubleArrayValue(IDataObject dataObject, uint tag)
		{
			return AllValues<double>(dataObject, tag);
		}

		/// <summary>the first value, null when absent or empty</summary>
		public static string GetStringValue(this IDataObject dataObject, uint tag)
		{
			return FirstValue(dataObject, tag, (values) => values.GetString(tag), null);
		}

		/// <summary>the values as text separated by backslashes, "null" when absent</summary>
		public static string GetStringRepresentationOfValue(IDataObject dataObject, uint tag)
		{
			object[] values = AllValues<object>(dataObject, tag);
			return values == null ? "null" : string.Join("\\", values);
		}

		/// <summary>the first value, the default value when absent or empty</summary>
		public static string GetStringValue(this IDataObject dataObject, uint tag, string defaultValue)
		{
			return GetStringValue(dataObject, tag) ?? defaultValue;
		}

		/// <summary>sets a single string, creating or replacing the attribute</summary>
		public static void SetStringValue(IDataObject dataObject, uint tag, string value)
		{
			DataItemsFactoryUtil.SetIString(dataObject, tag, value);
		}

		/// <summary>the first value as an integer (also from a number string), 0 when absent</summary>
		public static int GetInt32Value(IDataObject dataObject, uint tag)
		{
			return FirstValue(dataObject, tag, (values) => ((DataObject)values).GetValues<int>(tag), 0);
		}

		/// <summary>the first value as an integer, read as the dictionary gives its VR; 0 when absent</summary>
		public static int GetIntegerValue(IDataObject dataObject, IDataDictionary dictionary, uint tag)
		{
			return GetInt32Value(dataObject, tag);
		}

		public static uint GetUInt32Value(IDataObject dataObject, uint tag)
		{
			return FirstValue(dataObject, tag, (values) => values.GetUInt32(tag), 0u);
		}

		/// <summary>the first value as an unsigned 16-bit integer (also from a number string), 0 when absent</summary>
		public static ushort GetUInt16Value(IDataObject dataObject, uint tag)
		{
			return FirstValue(dataObject, tag, (values) => ((DataObject)values).GetValues<ushort>(tag), (ushort)0);
		}

		private static T[] AllValues<T>(IDataObject dataObject, uint tag)
		{
			return dataObject != null && dataObject.HasAttribute(tag) ? ((DataObject)dataObject).GetValues<T>(tag) : null;
		}

		public static short GetInt16Value(IDataObject dataObject, uint tag)
		{
			return FirstValue(dataObject, tag, (values) => ((DataObject)values).GetValues<short>(tag), (short)0);
		}

		/// <summary>all values, null when absent</summary>
		public static string[] GetStringArrayValue(IDataObject dataObject, uint tag)
		{
			return dataObject != null && dataObject.HasAttribute(tag) ? ((IDataObjectReadAccess)dataObject).GetString(tag) : null;
		}

		/// <summary>sets the strings, with the dictionary's VR, replacing what is there</summary>
		public static void SetStringArrayValue(IDataObject dataObject, uint tag, string[] values)
		{
			((IDataObjectWriteAccess)dataObject).SetString(tag, ValueKind.StringArray, Dictionary.ZENNETODictionary.GetVr(tag), values);
		}

		/// <summary>sets the ROID of a repository object, with the dictionary's VR, replacing what is there</summary>
		public static void SetDataROIDValue(IDataObject dataObject, uint tag, string roid)
		{
			((IDataObjectWriteAccess)dataObject).SetDataROID(tag, ValueKind.String, Dictionary.ZENNETODictionary.GetVr(tag), new string[] { roid });
		}

		/// <summary>the first ROID, null when absent</summary>
		public static string GetDataROIDValue(IDataObject dataObject, uint tag)
		{
			return FirstValue(dataObject, tag, (values) => values.GetDataROID(tag), null);
		}

		/// <summary>true when one of the values is the string</summary>
		public static bool ContainsString(IStringArray values, string value)
		{
			return System.Array.IndexOf(((StringArray)values).Values, value) >= 0;
		}

		private static T FirstValue<T>(IDataObject dataObject, uint tag, System.Func<IDataObjectReadAccess, T[]> read, T absent)
		{
			if (dataObject == null || !dataObject.HasAttribute(tag))
				return absent;
			T[] values = read((IDataObjectReadAccess)dataObject);
			return values.Length > 0 ? values[0] : absent;
		}
	}
}

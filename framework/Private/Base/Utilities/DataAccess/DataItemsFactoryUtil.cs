using System.Collections.Generic;
using System.Linq;

using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.Dictionary;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
	/// <summary>
	/// Creates data items and sets them on data objects.
	/// </summary>
	public static class DataItemsFactoryUtil
	{
		private const int SQVr = 17;

		/// <summary>
		/// A new, empty data object; a null broker stands for the default context.
		/// </summary>
		public static IDataObject CreateIDataObject(Broker broker)
		{
			return new DataObject();
		}

		/// <summary>
		/// A new, empty data object that can be given a ROID; a null broker stands for the default context.
		/// </summary>
		public static IDataObject CreateIPersistentDataObject(Broker broker)
		{
			return new DataObject();
		}

		/// <summary>
		/// A new, empty sequence value; a null broker stands for the default context.
		/// </summary>
		public static IDataObjectArray CreateIDataObjectArray(Broker broker)
		{
			return new DataObjectArray(null);
		}

		/// <summary>
		/// A new single-string value; a null broker stands for the default context.
		/// </summary>
		public static IString CreateIString(string value, Broker broker)
		{
			return new StringArray(new string[] { value });
		}

		/// <summary>
		/// Sets bulk data (pixel or overlay data), with the dictionary's VR, replacing what is there; a null broker
		/// stands for the default context.
		/// </summary>
		public static void SetIBulkData(IDataObjectWriteAccess dataObject, uint tag, byte[] data, Broker broker)
		{
			((IDataObjectModify)dataObject).AddAttribute(new DataAttribute(tag, ValueKind.ByteArray,
				Dictionary.ZENNETODictionary.GetVr(tag), new ArrayValue<byte>(data)));
		}

		/// <summary>
		/// A new, empty data object of the object type. The objects of this process all follow the ZENNETO
		/// dictionary, so a dictionary given and the broker context do not change the object made.
		/// </summary>
		public static IDataObject CreateDataObject(string objectType, IDataDictionary dictionary, string brokerContext)
		{
			IDataObject dataObject = new DataObject();
			dataObject.Init(objectType);
			return dataObject;
		}

		public static void SetIUInt16(IDataObjectWriteAccess dataObject, uint tag, ushort value)
		{
			dataObject.SetUInt16(tag, ValueKind.UInt16, Dictionary.ZENNETODictionary.GetVr(tag), new ushort[] { value });
		}

		public static void SetIInt32(IDataObjectWriteAccess dataObject, uint tag, int value)
		{
			dataObject.SetInt32(tag, ValueKind.Int32, Dictionary.ZENNETODictionary.GetVr(tag), new int[] { value });
		}

		public static void SetIInt16(IDataObjectWriteAccess dataObject, uint tag, short value)
		{
			((IDataObjectAttributeModify)dataObject).SetAttributeValue(tag, ValueKind.Int16Array, Dictionary.ZENNETODictionary.GetVr(tag),
				new Int16Array(new short[] { value }));
		}

		public static void SetIDataObjectArray(IDataObjectWriteAccess dataObject, uint tag, IDataObject[] items)
		{
			dataObject.SetDataObject(tag, ValueKind.DataObjectArray, SQVr, items);
		}

		/// <summary>
		/// A deep copy, independent of the source: sequence items are copied too.
		/// </summary>
		public static IDataObject CopyDataObject(IDataObject source, IDataDictionary dictionary, string brokerContext)
		{
			return DataObjectToolkit.CopyDataObject(source, null, dictionary, null);
		}

		/// <summary>
		/// A deep copy, independent of the source, following the dictionary (the ZENNETO one when null).
		/// </summary>
		public static IDataObject CopyDataObject(IDataObject source, IDataDictionary dictionary)
		{
			return CopyDataObject(source, dictionary, null);
		}

		/// <summary>
		/// A new object of the source's type holding the source's attribute values themselves: a change of an
		/// attribute of either object leaves the other alone, a change inside a shared value shows in both.
		/// </summary>
		public static IDataObject ShallowCopyDataObject(IDataObject source, IDataDictionary dictionary)
		{
			IDataObject copy = CreateDataObject(source.Type, dictionary, null);
			foreach (uint tag in source.AttributeTags)
				((IDataObjectModify)copy).AddAttribute(source.GetAttribute(tag));
			return copy;
		}

		/// <summary>
		/// A deep copy of the object, read through its read access, into a new local object.
		/// </summary>
		public static IDataObject CopyDataObjectViaReadAccess(IDataObject source, IDataDictionary dictionary)
		{
			return CopyDataObject(source, dictionary, null);
		}

		/// <summary>
		/// A deep copy of the object, read through its read access, into a new local object.
		/// </summary>
		public static IDataObject CopyDataObjectViaReadAccess(IDataObject source, IDataDictionary dictionary, string brokerContext)
		{
			return CopyDataObject(source, dictionary, brokerContext);
		}

		/// <summary>
		/// A deep copy into a new local object, changeable and not stored in any repository.
		/// </summary>
		public static IDataObject CopyDataObject(IDataObject source)
		{
			return CopyDataObject(source, null, null);
		}

		/// <summary>
		/// Sets on the target a deep copy of the source's attribute, replacing what is there.
		/// </summary>
		public static void CopyAttribute(IDataObjectReadAccess source, IDataObjectWriteAccess target, uint tag)
		{
			((IDataObjectModify)target).AddAttribute(DICOMCodecUtils.CopyDataAttribute(source.GetAttribute(tag)));
		}

		/// <summary>
		/// The object itself when it can be changed, else a deep copy that can.
		/// </summary>
		public static IDataObject GetModifyableDataObject(IDataObject dataObject, IDataDictionary dictionary, string brokerContext)
		{
			return dataObject is IDataObjectWriteAccess ? dataObject : CopyDataObject(dataObject, dictionary, brokerContext);
		}

		/// <summary>
		/// The object itself when it can be changed, else a deep copy that can.
		/// </summary>
		public static IDataObject GetModifyableDataObject(IDataObject dataObject)
		{
			return GetModifyableDataObject(dataObject, null, null);
		}

		/// <summary>
		/// A deep copy holding only the source's attributes of the dictionary's module (the ZENNETO dictionary's when
		/// null), made by the factory (the default one when null).
		/// </summary>
		public static IDataObject CopyDataObjectViaDictionary(IDataObject source, string moduleName, IDataDictionary dictionary, IDataObjectFactory factory)
		{
			IDataModuleDefinition module = ((IDataDictionaryModule)(dictionary ?? DAIDictionaryUtil.ZENNETODictionary)).GetModuleDefinition(moduleName);
			IEnumerable<uint> moduleTags = module.AttributeTypeDefinitions.Cast<IDataAttributeTypeDefinition>().Select(definition => definition.Tag);
			return DataObjectToolkit.CopyDataObject(source, factory, dictionary, source.AttributeTags.Except(moduleTags).ToList());
		}

		/// <summary>
		/// A deep copy made by the factory (the default one when null).
		/// </summary>
		public static IDataObject CopyDataObjectViaFactory(IDataObject source, IDataDictionary dictionary, IDataObjectFactory factory)
		{
			return DataObjectToolkit.CopyDataObject(source, factory, dictionary, null);
		}

		/// <summary>
		/// Sets a single string value, creating or replacing the attribute; null gives a zero-length value.
		/// </summary>
		public static void SetIString(IDataObject dataObject, uint tag, string value)
		{
			((IDataObjectWriteAccess)dataObject).SetString(tag, ValueKind.String, Dictionary.ZENNETODictionary.GetVr(tag),
				value == null ? new string[0] : new string[] { value });
		}
	}
}

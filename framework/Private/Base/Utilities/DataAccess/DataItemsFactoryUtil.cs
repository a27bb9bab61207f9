using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.Dictionary;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
	/// <summary>
	/// Creates data items and sets them on data objects.
	/// </summary>
	public static class DataItemsFactoryUtil
	{
		private const int UsVr = 24;

		/// <summary>
		/// A new, empty data object; a null broker stands for the default context.
		/// </summary>
		public static IDataObject CreateIDataObject(Broker broker)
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
		/// A deep copy: the copy's sequences hold copies of the items. The objects of this process all follow the
		/// ZENNETO dictionary, so a dictionary given and the broker context do not change the copy made.
		/// </summary>
		public static IDataObject CopyDataObject(IDataObject dataObject, IDataDictionary dictionary, string brokerContext)
		{
			return DICOMCodecUtils.CopyDataObject(dataObject);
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
		/// Sets a single US value, creating or replacing the attribute.
		/// </summary>
		public static void SetIUInt16(IDataObjectWriteAccess dataObject, uint tag, ushort value)
		{
			dataObject.SetUInt16(tag, ValueKind.UInt16, UsVr, new ushort[] { value });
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

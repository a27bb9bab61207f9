using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.Dictionary;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
	/// <summary>
	/// Creates data items and sets them on data objects.
	/// </summary>
	public static class DataItemsFactoryUtil
	{
		/// <summary>
		/// A new, empty data object; a null broker stands for the default context.
		/// </summary>
		public static IDataObject CreateIDataObject(Broker broker)
		{
			return new DataObject();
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

		/// <summary>
		/// A deep copy, independent of the source: sequence items are copied too.
		/// </summary>
		public static IDataObject CopyDataObject(IDataObject source, IDataDictionary dictionary, string brokerContext)
		{
			return DataObjectToolkit.CopyDataObject(source, null, dictionary, null);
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

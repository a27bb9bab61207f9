using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Viewing.Foundation.Utilities.Models
{
	public static class DataObjectModelFactory
	{
		/// <summary>
		/// The model of an existing object; null when the object is null or not of the model's type.
		/// </summary>
		public static T CreateInstance<T>(IDataObject dataObject) where T : DataObjectModel, new()
		{
			T model = new T();
			if (dataObject == null || !dataObject.IsKindOfType(model.ObjectType))
				return null;
			model.DataObject = dataObject;
			return model;
		}

		/// <summary>
		/// The model of a new object of the model's type made by the factory (the default one when null).
		/// </summary>
		public static T CreateInstance<T>(IDataObjectFactory factory) where T : DataObjectModel, new()
		{
			T model = new T();
			model.DataObject = (factory ?? new DataObjectFactory()).CreateDataObject(model.ObjectType);
			return model;
		}
	}
}

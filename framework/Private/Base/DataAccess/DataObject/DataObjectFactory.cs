using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
	/// <summary>
	/// The default factory: new, empty data objects of the type asked for.
	/// </summary>
	public class DataObjectFactory : IDataObjectFactory
	{
		public IDataObject CreateDataObject(string objectType)
		{
			DataObject dataObject = new DataObject();
			dataObject.Init(objectType);
			return dataObject;
		}
	}
}

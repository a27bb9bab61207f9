using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
	/// <summary>
	/// The default factory: new, empty data objects of the type asked for.
	/// </summary>
	public class DataObjectFactory : IDataObjectFactory
	{
		/// <summary>
		/// Each call passes only the type on, with both other arguments null, so nothing else
		/// shapes the new object.
		/// </summary>
		public IDataObject CreateDataObject(string objectType)
		{
			return DataItemsFactoryUtil.CreateDataObject(objectType, null, null);
		}
	}
}

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository
{
	/// <summary>
	/// Takes the context of the repository an import stores into.
	/// </summary>
	public interface ISetUsageContext
	{
		/// <summary>the data dictionary and the configuration of the repository imported into</summary>
		void SetACPImportContext(IDataDictionary targetDataDictionary, IDataObject targetConfigData);
	}
}

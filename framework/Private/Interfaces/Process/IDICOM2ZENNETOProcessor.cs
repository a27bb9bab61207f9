using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;

namespace Zentevik.EvvaVex.Private.Interfaces.Process
{
	/// <summary>
	/// Imports a DICOM stream: hands out its objects converted to ZENNETO, then the objects made for them.
	/// </summary>
	public interface IDICOM2ZENNETOProcessor
	{
		/// <summary>starts an import from the source with the settings</summary>
		void Init(IDataSourceConnection sourceConnection, ITransferSettings transferSettings);

		/// <summary>
		/// The next object, null at the end; parentSequenceNumber and transferControl as the source gives them,
		/// isOriginalObject false for an object made by the import.
		/// </summary>
		IDataObject PullObject(ref int parentSequenceNumber, ref int transferControl, ref bool isOriginalObject);

		/// <summary>stops reading the source: what follows are the objects made so far, then the end</summary>
		void StopPullFromSource();
	}
}

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository.Client;

namespace Zentevik.EvvaVex.Private.Interfaces.Process
{
	/// <summary>
	/// Exports ("pull image image model to DICOM") the leaves a pull client selected as a stream of DICOM objects.
	/// </summary>
	public interface IPIIM2DICOMProcessor
	{
		/// <summary>the number of objects the export streams, as counted at Init and AddAdditionalTasks</summary>
		int NrOfLeaves { get; }

		/// <summary>the units of work (images, frames) of the export, for a progress display</summary>
		int ProgressUnitCount { get; }

		/// <summary>plans the export of the client's leaves with the settings of the transfer</summary>
		void Init(IPullFromLeafClient thePullFromLeafClient, ITransferSettings theTransferSettings);

		/// <summary>the next object of the stream; null with parentSequenceNumber -1 at the end</summary>
		IDataObject PullObject(ref int parentSequenceNumber, ref int transferControl, ref bool isOriginalObject);

		/// <summary>adds the client's additional leaves to the export</summary>
		void AddAdditionalTasks();

		/// <summary>the presentation state applied to an object streamed when the destination takes none</summary>
		IDataObject GetAssociatedPresentationState(IDataObject dataObject);
	}
}

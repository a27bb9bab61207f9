using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;

namespace Zentevik.EvvaVex.Private.Interfaces.Process
{
	/// <summary>
	/// Converts the presentation attributes of objects between the ZENNETO and the DICOM form.
	/// </summary>
	public interface IAttributeConverter
	{
		/// <summary>sets the processing mode (the direction and form) and the settings of the conversions</summary>
		void Init(int mode, ITransferSettings settings);

		/// <summary>converts a ZENNETO object and its DICOM counterpart into each other</summary>
		void Convert(IDataObject zennetoContainer, IDataObject dicomContainer);

		/// <summary>converts a presentation state in place</summary>
		void ConvertPresentationState(IDataObject presentationState);
	}
}

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.Viewing.DataSelection
{
	/// <summary>
	/// What a viewer shows of a data selection.
	/// </summary>
	public interface IDataView
	{
		/// <summary>the images and frames to show, in order</summary>
		IDataObject[] Objects { get; }

		/// <summary>the presentation state to show them with, null when the selection has none</summary>
		IDataObject PresentationState { get; }
	}
}

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Model
{
	/// <summary>
	/// The model of a viewer, kept in the viewer's control model.
	/// </summary>
	public class ViewerModel
	{
		private const uint ViewerOffsetTag = 0x200111B2u;

		private readonly IDataObject controlModel;

		private ViewerModel(IDataObject theControlModel)
		{
			controlModel = theControlModel;
		}

		/// <summary>the model of the viewer</summary>
		public static ViewerModel GetViewerModel(IInitialize viewer)
		{
			return new ViewerModel(viewer.ControlModel);
		}

		/// <summary>
		/// Sets the number, counted from 1, of the first object of the data view the viewer shows.
		/// </summary>
		public void SetOffset(int offset)
		{
			DataItemsFactoryUtil.SetIInt32((IDataObjectWriteAccess)controlModel, ViewerOffsetTag, offset);
		}
	}
}

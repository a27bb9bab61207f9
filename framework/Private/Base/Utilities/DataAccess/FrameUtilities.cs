using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
	public static class FrameUtilities
	{
		private const string FrameType = "Frame";

		/// <summary>
		/// True for a frame of a multi-frame image.
		/// </summary>
		public static bool IsFrame(IDataObject dataObject)
		{
			return dataObject != null && dataObject.IsKindOfType(FrameType);
		}

		/// <summary>
		/// The image of a frame (its parent); any other object is returned as it is, null as null.
		/// </summary>
		public static IDataObject FindImage(IDataObject imageOrFrame)
		{
			return IsFrame(imageOrFrame) ? ((IHierarchicalDataObject)imageOrFrame).Parent : imageOrFrame;
		}

		/// <summary>
		/// The SOP Instance UID of the image, or of the image a frame belongs to.
		/// </summary>
		public static string GetSOPInstanceUID(IDataObject imageOrFrame)
		{
			return DAIUtil.GetStringValue(FindImage(imageOrFrame), DataSetTags.SOP_INSTANCE_UID);
		}
	}
}

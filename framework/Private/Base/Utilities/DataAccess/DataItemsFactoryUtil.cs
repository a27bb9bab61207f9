using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
	/// <summary>
	/// Creates data items and sets them on data objects.
	/// </summary>
	public static class DataItemsFactoryUtil
	{
		private const int UnknownVr = 23;

		/// <summary>
		/// Sets a single string value, creating or replacing the attribute; null gives a zero-length value.
		/// </summary>
		public static void SetIString(IDataObject dataObject, uint tag, string value)
		{
			((IDataObjectWriteAccess)dataObject).SetString(tag, ValueKind.String, StoredVr(dataObject, tag),
				value == null ? new string[0] : new string[] { value });
		}

		/// <summary>
		/// The VR the attribute is stored with, UN for a new one.
		/// </summary>
		private static int StoredVr(IDataObject dataObject, uint tag)
		{
			DataAttribute attribute = ((DataObject)dataObject).FindAttribute(tag);
			return attribute == null ? UnknownVr : attribute.Vr;
		}
	}
}

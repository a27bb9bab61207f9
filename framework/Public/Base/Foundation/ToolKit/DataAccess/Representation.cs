using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess
{
	public static class Representation
	{
		/// <summary>
		/// The stored VR information of an attribute: its VR index and its value-kind code (length), as
		/// SetAttributeValue takes them.
		/// </summary>
		public static void GetStoredVRInformation(IDataObject dataObject, uint tag, out int vr, out int length)
		{
			DataAttribute attribute = ((DataObject)dataObject).FindAttribute(tag);
			vr = attribute.Vr;
			length = attribute.ValueKind;
		}
	}
}

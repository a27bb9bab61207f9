using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess
{
	public static class Representation
	{
		/// <summary>
		/// The stored VR information of an attribute: its value-kind code and its VR index, in the order
		/// SetAttributeValue takes them.
		/// </summary>
		public static void GetStoredVRInformation(IDataObject dataObject, uint tag, out int valueKind, out int vr)
		{
			DataAttribute attribute = ((DataObject)dataObject).FindAttribute(tag);
			valueKind = attribute.ValueKind;
			vr = attribute.Vr;
		}
	}
}

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess
{
	public static class DataObjectToolkit
	{
		/// <summary>the attribute's value, null when the object or the attribute is absent</summary>
		public static IDataAttributeValue GetAttributeValue(IDataObject dataObject, uint tag)
		{
			return dataObject == null ? null : dataObject.GetAttributeValue(tag);
		}
	}
}

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	public interface IDataObjectAttributeModify
	{
		/// <summary>sets the attribute present with a zero-length value</summary>
		void SetAttributeNoValue(uint tag, int valueKind, int vr);
	}
}

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	public interface IDataObjectAttributeModify
	{
		/// <summary>sets the attribute present with a zero-length value</summary>
		void SetAttributeNoValue(uint tag, int valueKind, int vr);

		/// <summary>sets a value taken from another attribute, with that attribute's stored VR information</summary>
		void SetAttributeValue(uint tag, int valueKind, int vr, IDataAttributeValue value);
	}
}

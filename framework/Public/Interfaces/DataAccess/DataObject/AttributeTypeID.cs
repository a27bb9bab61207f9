namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	/// <summary>
	/// VR index codes of the stored VR information, by the type of attribute.
	/// </summary>
	public static class AttributeTypeID
	{
		/// <summary>an attribute holding data objects: VR SQ</summary>
		public const int AT_OB = 17;
	}
}

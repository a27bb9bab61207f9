namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	/// <summary>
	/// Value-kind codes of the stored VR information, by the kind of object held.
	/// </summary>
	public static class ObjectTypeID
	{
		/// <summary>a sequence of data objects</summary>
		public const int DataObject = 20;
	}
}

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
	/// <summary>
	/// The value-kind codes of the stored VR information (first code of the typed setters).
	/// </summary>
	public static class ValueKind
	{
		public const int String = 15;
		public const int StringArray = 16;
		public const int DataObjectArray = 20;
	}
}

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject
{
	/// <summary>
	/// The value-kind codes of the stored VR information (first code of the typed setters), as in
	/// AttributeRepresentation; bulk data, which that table has no kind for, has a code of its own.
	/// </summary>
	public static class ValueKind
	{
		public const int Int16Array = 2;
		public const int UInt16 = 3;
		public const int UInt16Array = 4;
		public const int Int32 = 5;
		public const int Int32Array = 6;
		public const int UInt32Array = 8;
		public const int SingleArray = 12;
		public const int Double = 13;
		public const int DoubleArray = 14;
		public const int String = 15;
		public const int StringArray = 16;
		public const int DataObjectArray = 20;
		/// <summary>bulk data (OB, OW) held as bytes</summary>
		public const int ByteArray = 21;
	}
}

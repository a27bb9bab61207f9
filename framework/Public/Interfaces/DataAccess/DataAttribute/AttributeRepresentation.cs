namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataAttribute
{
	/// <summary>
	/// The value-kind codes of the stored VR information: the kind of value an attribute holds. A "Tagged" kind
	/// holds several values of the kind before it.
	/// </summary>
	public static class AttributeRepresentation
	{
		public const int Short = 1;
		public const int Enumerated = 2;
		public const int UnsignedShort = 3;
		public const int EnumeratedUnsigned = 4;
		public const int Long = 5;
		public const int TaggedLong = 6;
		public const int UnsignedLong = 7;
		public const int TaggedUnsignedLong = 8;
		public const int Hyper = 9;
		public const int TaggedHyper = 10;
		public const int Float = 11;
		public const int TaggedFloat = 12;
		public const int Double = 13;
		public const int TaggedDouble = 14;
		public const int String = 15;
		public const int TaggedString = 16;
		public const int DataRoid = 17;
		public const int TaggedDataRoid = 18;
		public const int DataObject = 19;
		public const int TaggedDataObject = 20;
	}
}

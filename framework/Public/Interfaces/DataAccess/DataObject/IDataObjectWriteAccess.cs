namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	/// <summary>
	/// Typed writes. valueKind and vr are the stored VR information: the kind of value held and the index of
	/// the DICOM VR (AE AS AT CS DA DS DT FL FD IS LO LT OB OW PN SH SL SQ SS ST TM UI UL UN US UT).
	/// </summary>
	public interface IDataObjectWriteAccess : IDataObject
	{
		void SetString(uint tag, int valueKind, int vr, string[] values);

		/// <summary>sets references to other objects by their repository object ids</summary>
		void SetDataROID(uint tag, int valueKind, int vr, string[] roids);

		void SetUInt16(uint tag, int valueKind, int vr, ushort[] values);

		void SetInt16(uint tag, int valueKind, int vr, short[] values);

		void SetInt32(uint tag, int valueKind, int vr, int[] values);

		/// <summary>sets one or many Int32 values with the dictionary's VR</summary>
		void SetInt32(uint tag, ValueMultiplicity multiplicity, DataItemType itemType, int[] values);

		void SetUInt32(uint tag, int valueKind, int vr, uint[] values);

		void SetDouble(uint tag, int valueKind, int vr, double[] values);

		void SetDataObject(uint tag, int valueKind, int vr, IDataObject[] values);

		/// <summary>sets the items of a sequence</summary>
		void SetDataObject(uint tag, ValueMultiplicity multiplicity, DataItemType itemType, IDataObject[] values);
	}
}

using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM
{
	/// <summary>
	/// The value-kind codes (first code of the typed setters) the values of a DICOM VR are held in.
	/// </summary>
	public static class ValueRepr
	{
		/// <summary>decimal strings, held as doubles</summary>
		public const int DS = ValueKind.DoubleArray;
	}
}

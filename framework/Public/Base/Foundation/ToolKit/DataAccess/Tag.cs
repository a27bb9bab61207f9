namespace Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess
{
	public static class Tag
	{
		/// <summary>
		/// The tag in its DICOM form "(gggg,eeee)", hexadecimal.
		/// </summary>
		public static string ToString(uint tag)
		{
			return string.Format("({0:X4},{1:X4})", tag >> 16, tag & 0xFFFFu);
		}
	}
}

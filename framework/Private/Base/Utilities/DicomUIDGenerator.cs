using System;
using System.Numerics;

namespace Zentevik.EvvaVex.Private.Base.Utilities
{
	public static class DicomUIDGenerator
	{
		/// <summary>
		/// A new DICOM UID on each call: the UUID-derived form "2.25.&lt;UUID as decimal&gt;".
		/// </summary>
		public static string DicomUID
		{
			get
			{
				byte[] bytes = Guid.NewGuid().ToByteArray();
				Array.Resize(ref bytes, bytes.Length + 1);
				return "2.25." + new BigInteger(bytes).ToString();
			}
		}
	}
}

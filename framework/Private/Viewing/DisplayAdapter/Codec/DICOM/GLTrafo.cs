using System.Collections.Generic;

using Zentevik.EvvaVex.Private.Viewing.Display.Basic;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM
{
	/// <summary>
	/// A grey-level transform: linear by its parameters, or by lookup tables when it has them.
	/// </summary>
	public class GLTrafo
	{
		private readonly List<Lut> luts = new List<Lut>();

		/// <summary>the lookup tables, null when the transform is linear</summary>
		public Lut[] Luts
		{
			get { return luts.Count == 0 ? null : luts.ToArray(); }
		}

		public void AddLut(Lut lut)
		{
			luts.Add(lut);
		}
	}
}

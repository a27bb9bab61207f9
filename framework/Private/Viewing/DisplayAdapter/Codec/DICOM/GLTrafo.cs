using System.Collections.Generic;
using System.Linq;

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

		/// <summary>
		/// True for a transform of the same class with equal lookup tables; the subclasses compare their
		/// parameters too.
		/// </summary>
		public override bool Equals(object obj)
		{
			GLTrafo other = obj as GLTrafo;
			return other != null && other.GetType() == GetType() && luts.SequenceEqual(other.luts);
		}

		public override int GetHashCode()
		{
			return luts.Count;
		}
	}
}

/*
 * Holds graphic layers in the order they were added and hands them out as an array.
 */
using System.Collections.Generic;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw
{
	/// <summary>
	/// Graphic annotations, one per layer.
	/// </summary>
	public class GfxAnnotations : DICOM
	{
		private readonly List<GfxLayer> layers = new List<GfxLayer>();

		public void Add(GfxLayer layer)
		{
			layers.Add(layer);
		}

		public GfxLayer[] Layers
		{
			// Each read builds a new copy, so changing the returned array leaves the list as it
			// is.
			get { return layers.ToArray(); }
		}
	}
}

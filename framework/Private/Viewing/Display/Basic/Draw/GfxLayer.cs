using System.Collections.Generic;
using System.Drawing;

using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.Gsps.ReferencedImageSequence;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw
{
	/// <summary>
	/// A layer of graphic objects: one graphic annotation, with the group id of the annotation it belongs to.
	/// </summary>
	public class GfxLayer
	{
		private readonly List<GfxObject> objects = new List<GfxObject>();

		public GfxLayer()
		{
			Color = Color.Empty;
		}

		/// <summary>the group id of the annotation</summary>
		public short Id { get; set; }

		/// <summary>the group id of the annotation this one belongs to (an arrowhead to its line), 0 for none</summary>
		public short ParentId { get; set; }

		/// <summary>the graphic layer the annotation is drawn in</summary>
		public string Name { get; set; }

		public ImageReferences ImageReferences { get; set; }

		public Color Color { get; set; }

		public int Level { get; set; }

		public void Add(GfxObject gfxObject)
		{
			objects.Add(gfxObject);
		}

		public GfxObject[] Objects
		{
			get { return objects.ToArray(); }
		}
	}
}

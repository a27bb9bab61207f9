using System;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw
{
	/// <summary>
	/// A graphic object, a view of its graphic-object item: what it shows is read from the item when asked.
	/// </summary>
	public class GfxObject
	{
		private const uint GraphicDataTag = 0x00700022u;
		private const uint FirstPointUsageTag = 0x2001104Cu;
		private const uint LastPointUsageTag = 0x2001104Du;

		public GfxObject(IDataObject theDataObject)
		{
			Item = theDataObject;
		}

		/// <summary>the graphic-object item</summary>
		public IDataObject Item { get; private set; }

		/// <summary>the points as x, y pairs</summary>
		public float[] Coordinates
		{
			get { return ((DataObject)Item).GetValues<float>(GraphicDataTag); }
		}

		public PointStyle BeginPointStyle
		{
			get { return GetPointStyle(FirstPointUsageTag); }
		}

		public PointStyle EndPointStyle
		{
			get { return GetPointStyle(LastPointUsageTag); }
		}

		/// <summary>the usage the item names, NONE when it names none or another</summary>
		private PointStyle GetPointStyle(uint tag)
		{
			PointStyle style;
			return Enum.TryParse(DAIUtil.GetStringValue(Item, tag), out style) ? style : PointStyle.NONE;
		}
	}
}

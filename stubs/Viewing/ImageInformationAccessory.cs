// Stands in for the product's image-information accessory ("ImageInformationAccessory", made by the Factory): attached
// to the viewer stand-in, it draws the image information, here only the patient's name ("ANONYMOUS" while its
// anonymize action is active), in yellow at the top left, while its image-information action is active.
using System;
using System.Collections.Generic;
using System.Drawing;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Viewing.GuiModels;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Action = Zentevik.EvvaVex.Public.Viewing.Foundation.GuiModels.Action;

namespace Zentevik.EvvaVex.Stubs.Viewing
{
	/// <summary>
	/// Draws the image information over the image.
	/// </summary>
	public class ImageInformationAccessory : IGuiModelProvider, IDisposable
	{
		private const uint PatientNameTag = 0x00100010u;

		private readonly Action imageInformation = new Action();
		private readonly Action anonymize = new Action();
		private readonly Font font = new Font(FontFamily.GenericSansSerif, 14f);

		private readonly IDictionary<string, object> guiModels;

		public ImageInformationAccessory()
		{
			guiModels = new Dictionary<string, object> { { "action.annotation.imageinformation", imageInformation }, { "action.annotation.anonymize", anonymize } };
		}

		public IDictionary<string, object> GuiModels
		{
			get { return guiModels; }
		}

		/// <summary>
		/// Draws the patient's name of the image (or of the nearest object above it that has one) into the area.
		/// </summary>
		public void Draw(Graphics graphics, IDataObject image, Rectangle area)
		{
			if (!imageInformation.IsActive)
				return;
			IDataObject holder = image;
			while (holder != null && !holder.HasAttribute(PatientNameTag))
				holder = (holder as IHierarchicalDataObject)?.Parent;
			string name = anonymize.IsActive ? "ANONYMOUS" : DAIUtil.GetStringValue(holder, PatientNameTag, "");
			graphics.DrawString(name, font, Brushes.Yellow, area.Left + 4, area.Top + 4);
		}

		public void Dispose()
		{
			font.Dispose();
		}
	}
}

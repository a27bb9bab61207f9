// Stands in for the product's image viewer, the WinForms control the broker hands out as "ZennetoViewer" (context
// EvvaVex.Public) to MultiFormatConverter. It is a plain control: it paints the first image of the data view
// connected to it (of a frame: the frame's pixels with its image's size, bits and transforms), fitted into its
// client area on black, each pixel's grey level the stored value through the image's modality transform and the
// presentation state's VOI window (the image's own when the presentation state has none); then the image-information
// accessory attached to it draws its text. It renders nothing else of a presentation state (no shutters, graphics,
// overlays or displayed area).
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using Zentevik.EvvaVex.Public.Interfaces.Viewing;
using Zentevik.EvvaVex.Public.Interfaces.Viewing.DataSelection;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Function;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.DicomModel;
using IDataObject = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject;

namespace Zentevik.EvvaVex.Stubs.Viewing
{
	/// <summary>
	/// A viewer that paints the grey levels of an image.
	/// </summary>
	public class ZennetoViewer : Control, IViewer, IInitialize, IAttachmentContainer
	{
		private const uint SoftcopyVOILUTSequenceTag = 0x00283110u;

		private readonly IDataObject controlModel = DataItemsFactoryUtil.CreateIDataObject(null);
		private IDataView dataView;
		private ImageInformationAccessory accessory;

		public IDataObject ControlModel
		{
			get { return controlModel; }
		}

		public void Connect(object attachment, string role, string mode)
		{
			if (attachment is IDataView)
				dataView = (IDataView)attachment;
			else
				accessory = attachment as ImageInformationAccessory;
			Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			e.Graphics.Clear(Color.Black);
			IDataObject[] shown = dataView == null ? new IDataObject[0] : dataView.Objects;
			if (shown.Length == 0)
				return;
			IDataObject image = FrameUtilities.IsFrame(shown[0]) ? FrameUtilities.ConvertFrameToImage(shown[0]) : shown[0];
			PresentedCodec codec = new PresentedCodec(image, dataView.PresentationState);
			ImageGeometry geometry = codec.Geometry;
			Array words = (Array)codec.GetUnalignedPixels(0);
			SampledFunction greyLevels = new DICOMLutModel(codec, geometry).LutFunction;
			int largest = (1 << geometry.BitsStored) - 1;
			using (Bitmap grey = new Bitmap(geometry.Size.Width, geometry.Size.Height))
			{
				for (int index = 0; index < words.Length; index++)
				{
					int stored = Convert.ToInt32(words.GetValue(index)) & largest;
					int level = (int)Math.Round(255 * greyLevels.Evaluate((float)stored / largest));
					grey.SetPixel(index % geometry.Size.Width, index / geometry.Size.Width, Color.FromArgb(level, level, level));
				}
				float scale = Math.Min((float)ClientSize.Width / grey.Width, (float)ClientSize.Height / grey.Height);
				SizeF fitted = new SizeF(grey.Width * scale, grey.Height * scale);
				e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
				e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
				e.Graphics.DrawImage(grey, new RectangleF((ClientSize.Width - fitted.Width) / 2, (ClientSize.Height - fitted.Height) / 2, fitted.Width, fitted.Height));
			}
			if (accessory != null)
				accessory.Draw(e.Graphics, image, ClientRectangle);
		}

		/// <summary>
		/// The codec of the image with the window of the presentation state's Softcopy VOI LUT Sequence (its first
		/// item) in place of the image's own.
		/// </summary>
		private class PresentedCodec : ZENNETOCodec
		{
			private readonly VOIGLTrafo[] window;

			public PresentedCodec(IDataObject image, IDataObject presentationState) : base(image)
			{
				IDataObject[] items = DAIUtil.GetDataObjectArrayValue(presentationState, SoftcopyVOILUTSequenceTag);
				if (items != null && items.Length > 0)
					window = new DICOMCodec(items[0]).VOIGLTrafos;
			}

			public override VOIGLTrafo[] VOIGLTrafos
			{
				get { return window ?? base.VOIGLTrafos; }
			}
		}
	}
}

/*
 * Builds a small study tree in an InMemoryRepository, runs it through the export processor, and
 * feeds the export's output back into the import processor, printing every object either one
 * pulls. The export hands out one object at a time together with a one-based parent number. Main
 * rebuilds the tree from those numbers in a list, and the list's first entry becomes the root
 * given to the import. Make, Image and Settings build the objects and the transfer settings.
 */
using System;
using System.Collections.Generic;

using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository;
using Zentevik.EvvaVex.Private.Interfaces.Process;
using Zentevik.EvvaVex.Private.Viewing.Process;
using Zentevik.EvvaVex.Stubs.Repository;

namespace Zentevik.EvvaVex.Example
{
	/// <summary>
	/// Does the host's part: puts a small study into the repository stand-in (one patient, one series of three MR
	/// images, one presentation state with a window and a text annotation), exports it as a DICOM 2000 stream with
	/// ZENNETO2DICOMImageProcessor, then imports that stream with DICOM2ZENNETOImageProcessor, printing each object.
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// The same class constant marks each stored image and each image reference, so the
		/// references in the presentation state name the class the images carry.
		/// </summary>
		private const string MRImageStorage = "1.2.840.10008.5.1.4.1.1.4";

		public static void Main()
		{
			InMemoryRepository repository = new InMemoryRepository();
			// Store takes the parent first and returns the stored object, so nesting the calls
			// builds the tree. Null puts the patient at the top, and the next statement hangs the
			// examination under a study stored under the patient.
			StoredObject patient = repository.Store(null, Make("Patient", 0x00100010u, "Doe^Jane", 0x00100020u, "P1"));
			StoredObject examination = repository.Store(repository.Store(patient, Make("Study", 0x0020000Du, "1.2")), Make("Examination"));
			StoredObject series = repository.Store(examination, Make("Series", 0x0020000Eu, "1.2.3", 0x00080060u, "MR"));
			List<IDataObject> selection = new List<IDataObject>();
			IDataObject[] references = new IDataObject[3];
			for (int i = 0; i < 3; i++)
			{
				string uid = "1.2.3." + (i + 1);
				// Each stored image goes into selection, the leaves the export starts from; the
				// presentation state is added after them, giving four entries.
				selection.Add(repository.Store(series, Image(uid)));
				references[i] = Make("ImageReference", 0x00081150u, MRImageStorage, 0x00081155u, uid);
			}
			IDataObject text = Make("GraphicAnnotation", 0x00700002u, "TEXT", 0x00700008u,
				new IDataObject[] { Make("TextObject", 0x00700006u, "finding") });
			// The presentation state gets its own series under the same examination, and its
			// series reference repeats the image series UID 1.2.3 with the three references.
			selection.Add(repository.Store(repository.Store(examination, Make("Series", 0x0020000Eu, "1.2.9", 0x00080060u, "PR")),
				Make("PresentationState", 0x00080016u, "1.2.840.10008.5.1.4.1.1.11.1", 0x00080018u, "1.2.9.1",
					0x00081115u, new IDataObject[] { Make("SeriesReference", 0x0020000Eu, "1.2.3", 0x00081140u, references) },
					0x00283110u, new IDataObject[] { Make("VOILUT", 0x00281050u, "600", 0x00281051u, "1200") },
					0x00700001u, new IDataObject[] { text },
					0x00700060u, new IDataObject[] { Make("GraphicsLayer", 0x00700002u, "TEXT") })));

			Console.WriteLine("Export (DICOM 2000 with presentation states):");
			IPIIM2DICOMProcessor export = new ZENNETO2DICOMImageProcessor();
			export.Init(new PullFromLeafClient(repository, selection.ToArray()), Settings("2", TransferSettings.ProcessingTaskEnum.FromZennetoObject));
			Console.WriteLine("  {0} leaves, {1} progress units", export.NrOfLeaves, export.ProgressUnitCount);
			List<IDataObject> stream = new List<IDataObject>();
			// Every PullObject call overwrites these; parent is read as a one-based position in
			// stream, with 0 meaning no parent.
			int parent = 0, control = 0;
			bool original = false;
			// PullObject returns null once the stream ends, which stops the loop; the last parent
			// and control values are printed after it.
			for (IDataObject pulled; (pulled = export.PullObject(ref parent, ref control, ref original)) != null; )
			{
				Print(pulled, parent, control);
				// what goes over the wire: the attributes, put under the object numbered as the parent
				DataObject sent = (DataObject)DataObjectToolkit.CopyDataObject(pulled, null, null, null);
				// For example, parent 1 attaches the object under stream[0], the first object
				// pulled. A parent must be pulled before its children, or the index throws.
				if (parent > 0)
					((DataObject)stream[parent - 1]).AddChild(sent);
				// Children are appended too, so positions in stream match the numbers later
				// objects give as parent.
				stream.Add(sent);
			}
			Console.WriteLine("  end: parent {0}, transfer control {1}", parent, control);

			Console.WriteLine("Import:");
			IDICOM2ZENNETOProcessor import = new DICOM2ZENNETOImageProcessor();
			((ISetUsageContext)import).SetACPImportContext(null, null);
			import.Init(new DicomSourceStream(stream[0]), Settings("8", TransferSettings.ProcessingTaskEnum.FromDicomObject));
			// parent, control and original still hold the export's end values when the first
			// import pull runs.
			for (IDataObject pulled; (pulled = import.PullObject(ref parent, ref control, ref original)) != null; )
				Print(pulled, parent, control);
			Console.WriteLine("  end: parent {0}, transfer control {1}", parent, control);
		}

		private static void Print(IDataObject dataObject, int parent, int control)
		{
			// Left-aligned columns of 18, 30 and 50 characters keep the type and the two UIDs
			// lined up.
			Console.WriteLine("  {0,-18} {1,-30} {2,-50} parent {3,2}  control {4}", dataObject.Type,
				DAIUtil.GetStringValue(dataObject, DataSetTags.SOP_CLASS_UID), DAIUtil.GetStringValue(dataObject, DataSetTags.SOP_INSTANCE_UID),
				parent, control);
		}

		/// <summary>the transfer settings: the processing mode, the direction, presentation states supported</summary>
		private static TransferSettings Settings(string mode, int processingTask)
		{
			// processingTask goes in as its decimal string, like mode, since Make stores only
			// strings and item arrays.
			return new TransferSettings(Make("TransferSettings", (uint)BaseSettingsFields.ProcessingMode, mode,
				(uint)BaseSettingsFields.ProcessingTask, processingTask.ToString(), (uint)BaseSettingsFields.SupportsPresentationStates, "TRUE"));
		}

		/// <summary>a 4 x 4 MR image, 12 of 16 bits, whose pixel i holds 100 i</summary>
		private static DataObject Image(string sopInstanceUid)
		{
			DataObject image = Make("MRImage", 0x00080016u, MRImageStorage, 0x00080018u, sopInstanceUid, 0x00280004u, "MONOCHROME2");
			// Of the five tags, three get 16, 12 and 11 in turn and the other two get 4, which
			// gives the 4 x 4 image with 12 of 16 bits.
			foreach (uint tag in new[] { 0x00280010u, 0x00280011u, 0x00280100u, 0x00280101u, 0x00280102u })
				DataItemsFactoryUtil.SetIUInt16(image, tag, (ushort)(tag == 0x00280100u ? 16 : tag == 0x00280101u ? 12 : tag == 0x00280102u ? 11 : 4));
			byte[] pixels = new byte[32];
			for (int i = 0; i < 16; i++)
			{
				// Each pixel takes two bytes, low byte first. For i = 3, 300 gives 44 then 1; for
				// i = 15, 1500 gives 220 then 5.
				pixels[2 * i] = (byte)(100 * i);
				pixels[2 * i + 1] = (byte)(100 * i >> 8);
			}
			// The buffer holds 32 bytes, 16 pixels of two bytes each.
			DataItemsFactoryUtil.SetIBulkData(image, 0x7FE00010u, pixels, null);
			return image;
		}

		/// <summary>a data object of the type with the attributes: strings, or sequences of items</summary>
		private static DataObject Make(string type, params object[] tagsAndValues)
		{
			DataObject dataObject = new DataObject();
			dataObject.Init(type);
			// tagsAndValues alternates a tag and its value, so an odd count throws at i + 1. Tags
			// must be boxed uint, hence the u suffixes, because unboxing a boxed int as uint
			// throws.
			for (int i = 0; i < tagsAndValues.Length; i += 2)
			{
				// Anything that is not a string is cast to IDataObject[], so a value of another
				// type throws InvalidCastException.
				if (tagsAndValues[i + 1] is string)
					DataItemsFactoryUtil.SetIString(dataObject, (uint)tagsAndValues[i], (string)tagsAndValues[i + 1]);
				else
					DataItemsFactoryUtil.SetIDataObjectArray(dataObject, (uint)tagsAndValues[i], (IDataObject[])tagsAndValues[i + 1]);
			}
			return dataObject;
		}
	}
}

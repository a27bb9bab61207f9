using System;
using System.Collections.Generic;
using System.Linq;

using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Viewing.Foundation.Utilities.Models;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;

namespace Zentevik.EvvaVex.Private.Viewing.Process
{
	/// <summary>
	/// Rules and helpers for presentation states.
	/// </summary>
	public class PresentationStateUtilities
	{
		/// <summary>
		/// The tags of the presentation state object itself: its identity and header, not its presentation aspects.
		/// </summary>
		private static readonly uint[] PresentationStateTags = {
			0x00080012u, 0x00080013u,	// instance creation date and time
			0x00080016u, 0x00080018u,	// SOP class and instance
			0x00081115u,				// referenced series
			0x00200013u,				// instance number
			0x00700080u, 0x00700081u, 0x00700082u, 0x00700083u, 0x00700084u	// presentation state identification
		};

		public static bool IsPresentationStateTag(uint tag)
		{
			return Array.IndexOf(PresentationStateTags, tag) >= 0;
		}

		/// <summary>
		/// True when the object holds presentation aspects: any attribute but the presentation state's own tags.
		/// </summary>
		public static bool HasPresentationTags(IDataObject dataObject)
		{
			return dataObject != null && dataObject.AttributeTags.Any(tag => !IsPresentationStateTag(tag));
		}

		/// <summary>
		/// Each tag packs the group into the high 16 bits and the element into the low 16, e.g.
		/// 0x00081140 is (0008,1140).
		/// </summary>
		private const uint ReferencedSeriesSequenceTag = 0x00081115u;
		private const uint ReferencedImageSequenceTag = 0x00081140u;
		private const uint ReferencedSopClassUidTag = 0x00081150u;
		private const uint ReferencedSopInstanceUidTag = 0x00081155u;
		private const uint ReferencedFrameNumberTag = 0x00081160u;
		private const uint ReferencedVolumeSequenceTag = 0x20011073u;
		private const uint SeriesInstanceUidTag = 0x0020000Eu;
		private const uint FrameNumberTag = 0x2001107Cu;
		private const uint InstanceCreationDateTag = 0x00080012u;
		private const uint InstanceCreationTimeTag = 0x00080013u;
		/// <summary>how the presentation state came to be (DataItemUID.ImageSequencePresentationStateReferenceSequence)</summary>
		private const uint PresentationStateOriginTag = 0x2001106Cu;
		private const uint MixingSequenceTag = 0x2001106Fu;
		private const uint MixingKindTag = 0x20011037u;
		private const int ULVr = 22;
		private const string GrayscaleSoftcopyPresentationStateStorage = "1.2.840.10008.5.1.4.1.1.11.1";

		/// <summary>
		/// What a new presentation state takes over from its template: SOP class, creation date and time,
		/// instance number and content label.
		/// </summary>
		private static readonly uint[] IdentificationTags = { DataSetTags.SOP_CLASS_UID, InstanceCreationDateTag, InstanceCreationTimeTag, 0x00200013u, 0x00700080u };

		/// <summary>
		/// The aspects of which a presentation state holds one for all its images: spatial transformation,
		/// shutter, modality LUT and overlays.
		/// </summary>
		private static readonly uint[] SplitTags = { 0x2001106Au, 0x20011069u, 0x20011068u, 0x20011065u };

		/// <summary>
		/// The sequences of presentation aspects; their items apply to the images of their Referenced Image
		/// Sequence, or to all images of the presentation state when they have none.
		/// </summary>
		private static readonly uint[] SequenceTags = SplitTags.Concat(new[] {
			0x00283110u,	// softcopy VOI LUT
			0x0070005Au,	// displayed area selection
			0x00700001u,	// graphic annotation
			0x00700060u,	// graphic layer
			0x2001106Fu,	// mixing
			0x2001106Bu, 0x20011079u, 0x40015510u, 0x2001113Cu }).ToArray();

		/// <summary>
		/// Returns the shared array, not a copy; callers must not write to it, since
		/// IsPresentationStateSplittableTag reads the same array.
		/// </summary>
		public static uint[] PresentationStateSplitTags
		{
			get { return SplitTags; }
		}

		/// <summary>
		/// Returns the shared array, not a copy; callers must not write to it.
		/// </summary>
		public static uint[] PresentationStateSequenceTags
		{
			get { return SequenceTags; }
		}

		/// <summary>
		/// The sequences whose items reference images: the Referenced Series Sequence and the aspect sequences.
		/// </summary>
		public static uint[] PSTagsWithSeriesReference
		{
			// A new array on each get. The Referenced Series Sequence comes first, so
			// GetStrippedPresentationState can return null before it filters the aspect sequences.
			get { return new[] { ReferencedSeriesSequenceTag }.Concat(SequenceTags).ToArray(); }
		}

		/// <summary>
		/// The LUT aspects a repair gives the images that lack them: the modality LUTs and the softcopy VOI LUTs.
		/// </summary>
		public static uint[] PresentationStateRepairTags
		{
			get { return new[] { 0x20011068u, 0x00283110u }; }
		}

		public static bool IsPresentationStateSplittableTag(uint tag)
		{
			return Array.IndexOf(SplitTags, tag) >= 0;
		}

		/// <summary>
		/// True for a presentation state of a specialized type: a kind of "PresentationState", not that type itself.
		/// It is kept as it is: not split, and sent as a Grayscale Softcopy Presentation State.
		/// </summary>
		public static bool IsSpecialized(IDataObject ps)
		{
			// The type match is exact and case-sensitive; an object of type "PresentationState"
			// itself is never specialized.
			return ps.Type != "PresentationState" && ps.IsKindOfType("PresentationState");
		}

		/// <summary>
		/// The image references (Referenced Image Sequence items) of the presentation state, in any of its sequences
		/// at any depth: one for each image referenced, the first found.
		/// </summary>
		public static IDataObject[] GetAllImageReferences(IDataObject ps)
		{
			// GroupBy yields groups in order of first appearance, so each image keeps its first
			// reference. A later reference to the same image with other frame numbers is dropped.
			return ImageReferences(ps).GroupBy(reference => DAIUtil.GetStringValue(reference, ReferencedSopInstanceUidTag))
				.Select(references => references.First()).ToArray();
		}

		/// <summary>
		/// The index of the first item whose (first) string under the tag is the value, -1 when there is none.
		/// </summary>
		public static int GetIndex(IDataObject[] items, uint tag, string value)
		{
			return Array.FindIndex(items, item => DAIUtil.GetStringValue(item, tag) == value);
		}

		/// <summary>
		/// The frames of the image that the presentation state references, in order; null when a reference to the
		/// image names no frames, so that it applies to all of them.
		/// </summary>
		public static int[] GetFrameReferences(IDataObject ps, string sopInstanceUID)
		{
			// No matching reference gives an empty array, not null. One reference without frame
			// numbers outweighs the others. For example frames {3,1} and {1,2} give [1,2,3].
			IDataObject[] references = ImageReferences(ps)
				.Where(reference => DAIUtil.GetStringValue(reference, ReferencedSopInstanceUidTag) == sopInstanceUID).ToArray();
			if (references.Any(reference => !reference.HasAttribute(ReferencedFrameNumberTag)))
				return null;
			return references.SelectMany(reference => DAIUtil.GetInt32ArrayValue(reference, ReferencedFrameNumberTag))
				.Distinct().OrderBy(frame => frame).ToArray();
		}

		/// <summary>
		/// Depth-first. Items of a Referenced Image Sequence are returned and not searched further;
		/// items of other sequences are searched at every depth.
		/// </summary>
		private static IEnumerable<IDataObject> ImageReferences(IDataObject dataObject)
		{
			foreach (uint tag in dataObject.AttributeTags)
			{
				// The value type is checked first so the array getter only sees sequences.
				IDataObject[] items = dataObject.GetAttributeValue(tag) is IDataObjectArray ? DAIUtil.GetDataObjectArrayValue(dataObject, tag) : new IDataObject[0];
				foreach (IDataObject item in items)
				{
					if (tag == ReferencedImageSequenceTag)
						yield return item;
					else
						foreach (IDataObject reference in ImageReferences(item))
							yield return reference;
				}
			}
		}

		/// <summary>
		/// A new object of the type, made by the factory (the default one when null).
		/// </summary>
		public static IDataObject CreateDataObject(string objectType, IDataObjectFactory factory)
		{
			return factory == null ? DataItemsFactoryUtil.CreateDataObject(objectType, null, null) : factory.CreateDataObject(objectType);
		}

		/// <summary>
		/// A new, empty presentation state of the template's type with the template's SOP class, creation date and
		/// time, instance number and content label; without template a Grayscale Softcopy Presentation State made
		/// now. It gets a new SOP instance UID.
		/// </summary>
		public static IDataObject CreateEmptyPresentationState(IDataObject template, IDataDictionary dictionary, IDataObjectFactory factory)
		{
			// Taking the template's type keeps a specialized presentation state specialized.
			IDataObject presentationState = CreateDataObject(template == null ? "PresentationState" : template.Type, factory);
			if (template == null)
			{
				string now = DateTimeUtil.NowInMilliSeconds();
				DataItemsFactoryUtil.SetIString(presentationState, DataSetTags.SOP_CLASS_UID, GrayscaleSoftcopyPresentationStateStorage);
				// The timestamp is split after eight characters: the first eight become the date
				// and the rest the time.
				DataItemsFactoryUtil.SetIString(presentationState, InstanceCreationDateTag, now.Substring(0, 8));
				DataItemsFactoryUtil.SetIString(presentationState, InstanceCreationTimeTag, now.Substring(8));
			}
			else
			{
				// Only the identification tags the template has are copied; absent ones stay
				// absent.
				foreach (uint tag in IdentificationTags.Where(template.HasAttribute))
					((IDataObjectModify)presentationState).AddAttribute(DICOMCodecUtils.CopyDataAttribute(template.GetAttribute(tag)));
			}
			// A new SOP instance UID also when a template is given, so the result never shares the
			// template's identity.
			DataItemsFactoryUtil.SetIString(presentationState, DataSetTags.SOP_INSTANCE_UID, DicomUIDGenerator.DicomUID);
			return presentationState;
		}

		/// <summary>
		/// A presentation state made at import for an image that brings none: an empty one (see above) below the
		/// presentation-state series psParent, referencing the image of the series and marked "NEW AT IMPORT".
		/// </summary>
		public static IDataObject CreateEmptyPresentationState(IDataObject image, IDataObject psParent, string seriesUID, IDataDictionary dictionary, IDataObjectFactory factory)
		{
			IDataObject presentationState = CreateEmptyPresentationState(null, dictionary, factory);
			IDataObject seriesReference = CreateDataObject("ImagesPerSeriesReference", factory);
			DataItemsFactoryUtil.SetIString(seriesReference, SeriesInstanceUidTag, seriesUID);
			// The reference carries no frames, so it applies to all frames of the image.
			AddImageReferenceSequence(seriesReference, new[] { image }, factory);
			DAIUtil.SetDataObjectArrayValue(presentationState, ReferencedSeriesSequenceTag, new[] { seriesReference });
			DataItemsFactoryUtil.SetIString(presentationState, PresentationStateOriginTag, "NEW AT IMPORT");
			((DataObject)presentationState).Parent = (IHierarchicalDataObject)psParent;
			return presentationState;
		}

		/// <summary>
		/// Writes the VOI transform of the image (its window or VOI LUT) into the presentation state, replacing the
		/// one there; nothing when the image has none.
		/// </summary>
		public static void CopyVoiLut(IDataObject image, IDataObject presentationState)
		{
			DICOMCodec imageCodec = new DICOMCodec(image);
			// Ok is reset before the read, so afterwards it reflects only this read. The
			// presentation state is written only when Ok stays true.
			imageCodec.Ok = true;
			VOIGLTrafo[] trafos = imageCodec.VOIGLTrafos;
			if (imageCodec.Ok)
				new ZENNETOCodec(presentationState).VOIGLTrafos = trafos;
		}

		/// <summary>
		/// Writes the modality transform of the image (its rescale or Modality LUT) into the presentation state,
		/// replacing the one there; nothing when the image has none.
		/// </summary>
		public static void CopyModalityLut(IDataObject image, IDataObject presentationState)
		{
			DICOMCodec imageCodec = new DICOMCodec(image);
			// Ok is reset before the read, so afterwards it reflects only this read. The
			// presentation state is written only when Ok stays true.
			imageCodec.Ok = true;
			ModalityGLTrafo[] trafos = imageCodec.ModalityGLTrafos;
			if (imageCodec.Ok)
				new ZENNETOCodec(presentationState).ModalityGLTrafos = trafos;
		}

		/// <summary>
		/// Removes the items of kind "SLW" from the object's mixing sequence, and the sequence when none is left.
		/// </summary>
		public static void RemoveSLWItems(IDataObject dataObject)
		{
			IDataObject[] items = DAIUtil.GetDataObjectArrayValue(dataObject, MixingSequenceTag);
			if (items == null)
				return;
			// The kind is compared ignoring case, so "slw" is removed too; items without a kind
			// stay.
			IDataObject[] kept = items.Where(item => String.Compare(DAIUtil.GetStringValue(item, MixingKindTag), "SLW", StringComparison.OrdinalIgnoreCase) != 0).ToArray();
			// An emptied sequence is removed rather than kept empty.
			if (kept.Length == 0)
				((IDataObjectWriteAccess)dataObject).RemoveTag(MixingSequenceTag);
			else
				DAIUtil.SetDataObjectArrayValue(dataObject, MixingSequenceTag, kept);
		}

		/// <summary>
		/// An image reference item; frameNumbers and roid are left out when null.
		/// </summary>
		public static IDataObject CreateImageReference(string sopClassUid, string sopInstanceUid, int[] frameNumbers, string roid, IDataObjectFactory factory)
		{
			ImageReferenceModel reference = DataObjectModelFactory.CreateInstance<ImageReferenceModel>(factory ?? new DataObjectFactory());
			reference.ReferencedSopClassUid = sopClassUid;
			reference.ReferencedSopInstanceUid = sopInstanceUid;
			// Optional attributes are set only when given; a reference without frame numbers
			// covers all frames.
			if (frameNumbers != null)
				reference.ReferencedFrameNumber = frameNumbers;
			if (roid != null)
				reference.ReferencedRoid = roid;
			return reference.DataObject;
		}

		/// <summary>
		/// Makes the Referenced Image Sequence of the series reference item reference each of the images.
		/// </summary>
		public static void AddImageReferenceSequence(IDataObject seriesReference, System.Collections.IList images, IDataObjectFactory factory)
		{
			// Replaces any Referenced Image Sequence already present. Every element must be an
			// IDataObject, or Cast throws.
			DAIUtil.SetDataObjectArrayValue(seriesReference, ReferencedImageSequenceTag, images.Cast<IDataObject>()
				.Select(image => CreateImageReference(DAIUtil.GetStringValue(image, DataSetTags.SOP_CLASS_UID),
					DAIUtil.GetStringValue(image, DataSetTags.SOP_INSTANCE_UID), null, null, factory)).ToArray());
		}

		/// <summary>
		/// Appends the item to the sequence under the tag, which is made when absent.
		/// </summary>
		public static void AddObjectByValue(uint tag, IDataObject dataObject, IDataObject item)
		{
			// Builds a new array on every append.
			IDataObject[] items = DAIUtil.GetDataObjectArrayValue(dataObject, tag) ?? new IDataObject[0];
			DAIUtil.SetDataObjectArrayValue(dataObject, tag, items.Concat(new[] { item }).ToArray());
		}

		/// <summary>
		/// The images the presentation state references, by series instance UID, each series as
		/// BuildPsAspectReferencesMap gives for its Referenced Series Sequence item (null when the item lists no image).
		/// </summary>
		public static IDictionary<string, IDictionary<string, GenericSet<int>>> BuildPSReferencesMap(IDataObject presentationState, bool includeVolumeReferences)
		{
			IDictionary<string, IDictionary<string, GenericSet<int>>> map = new Dictionary<string, IDictionary<string, GenericSet<int>>>(StringComparer.Ordinal);
			foreach (IDataObject seriesReference in DAIUtil.GetDataObjectArrayValue(presentationState, ReferencedSeriesSequenceTag) ?? new IDataObject[0])
				map[DAIUtil.GetStringValue(seriesReference, SeriesInstanceUidTag)] = BuildPsAspectReferencesMap(seriesReference, includeVolumeReferences);
			return map;
		}

		/// <summary>
		/// The images the aspect item applies to, by SOP instance UID, each with its referenced frames (null for
		/// all frames): from its Referenced Image Sequence and, when includeVolumeReferences, its Referenced
		/// Volume Sequence. Null when the item references no image, that is when it applies to all images.
		/// </summary>
		public static IDictionary<string, GenericSet<int>> BuildPsAspectReferencesMap(IDataObject aspect, bool includeVolumeReferences)
		{
			IEnumerable<IDataObject> references = DAIUtil.GetDataObjectArrayValue(aspect, ReferencedImageSequenceTag);
			if (includeVolumeReferences)
				references = ConcatNotNull(references, DAIUtil.GetDataObjectArrayValue(aspect, ReferencedVolumeSequenceTag));
			if (references == null)
				return null;
			IDictionary<string, GenericSet<int>> map = new Dictionary<string, GenericSet<int>>(StringComparer.Ordinal);
			foreach (IDataObject reference in references)
			{
				string sopInstanceUid = DAIUtil.GetStringValue(reference, ReferencedSopInstanceUidTag);
				int[] frameNumbers = DAIUtil.GetInt32ArrayValue(reference, ReferencedFrameNumberTag);
				GenericSet<int> frames;
				// Frames of duplicate references are merged. Once any reference to an image has no
				// frames, the image maps to null for good. For example A{1,2} then A{5} gives
				// {1,2,5}, while A{1}, then A with no frames, then A{3} gives null.
				if (!map.TryGetValue(sopInstanceUid, out frames))
					map[sopInstanceUid] = frames = frameNumbers == null ? null : new GenericSet<int>();
				else if (frames != null && frameNumbers == null)
					map[sopInstanceUid] = frames = null;
				if (frames != null)
					frames.AddAll(frameNumbers);
			}
			return map;
		}

		/// <summary>
		/// True when the presentation state applies to the image or frame of the series: its item of the series lists
		/// no image, or lists the image with no frames or with the frame.
		/// </summary>
		public static bool ImageIsReferencedByPresentationState(IDataObject presentationState, string seriesUID, IDataObject imageOrFrame)
		{
			IDictionary<string, GenericSet<int>> images;
			GenericSet<int> frames;
			if (seriesUID == null || !BuildPSReferencesMap(presentationState, false).TryGetValue(seriesUID, out images))
				return false;
			if (images == null)
				return true;
			// A missing SOP instance UID is looked up as the empty string, because Dictionary
			// rejects a null key. A whole image counts as referenced even when only some of its
			// frames are listed.
			return images.TryGetValue(FrameUtilities.GetSOPInstanceUID(imageOrFrame) ?? "", out frames) && (frames == null
				|| !FrameUtilities.IsFrame(imageOrFrame) || frames.Contains((int)DAIUtil.GetUInt32Value(imageOrFrame, FrameNumberTag)));
		}

		/// <summary>
		/// A copy of the presentation state, of its own, holding only what applies to the image or frame: the items
		/// of its referenced series and aspect sequences that apply to it, each referencing only it, the series
		/// references with the series UID given (when not null). Null when the presentation state references images
		/// but not this one.
		/// </summary>
		public static IDataObject GetStrippedPresentationState(IDataObject presentationState, IDataObject imageElement, string seriesUID,
			IDataDictionary dictionary, IDataObjectFactory factory)
		{
			IDataObject stripped = DataItemsFactoryUtil.CopyDataObjectViaFactory(presentationState, dictionary, factory);
			string sopInstanceUid = FrameUtilities.GetSOPInstanceUID(imageElement);
			// 0 stands for a whole image, which appliesToImage accepts whatever frames an item
			// lists.
			int frameNumber = FrameUtilities.IsFrame(imageElement) ? (int)DAIUtil.GetUInt32Value(imageElement, FrameNumberTag) : 0;
			Func<IDataObject, bool> appliesToImage = item =>
			{
				IDictionary<string, GenericSet<int>> references = BuildPsAspectReferencesMap(item, false);
				GenericSet<int> frames;
				return references == null || references.TryGetValue(sopInstanceUid, out frames)
					&& (frames == null || frameNumber == 0 || frames.Contains(frameNumber));
			};
			foreach (uint tag in PSTagsWithSeriesReference.Where(stripped.HasAttribute))
			{
				// Items are filtered first, then each kept item's image references are cut down to
				// this image, so an item covering several images ends up referencing only this
				// one.
				IDataObject[] items = DAIUtil.GetDataObjectArrayValue(stripped, tag).Where(appliesToImage).ToArray();
				foreach (IDataObject item in items.Where(item => item.HasAttribute(ReferencedImageSequenceTag)))
				{
					DataItemsFactoryUtil.SetIDataObjectArray((IDataObjectWriteAccess)item, ReferencedImageSequenceTag, DAIUtil.GetDataObjectArrayValue(item,
						ReferencedImageSequenceTag).Where(reference => DAIUtil.GetStringValue(reference, ReferencedSopInstanceUidTag) == sopInstanceUid).ToArray());
				}
				if (tag == ReferencedSeriesSequenceTag && seriesUID != null)
				{
					foreach (IDataObject series in items)
						DataItemsFactoryUtil.SetIString(series, SeriesInstanceUidTag, seriesUID);
				}
				// When no series item is kept, the state does not reach this image and null is
				// returned. An aspect sequence left with no items is removed rather than kept
				// empty.
				if (items.Length > 0)
					DataItemsFactoryUtil.SetIDataObjectArray((IDataObjectWriteAccess)stripped, tag, items);
				else if (tag == ReferencedSeriesSequenceTag)
					return null;
				else
					DAIUpdateUtil.RemoveDataAttribute(stripped, tag);
			}
			return stripped;
		}

		private static IEnumerable<IDataObject> ConcatNotNull(IEnumerable<IDataObject> first, IEnumerable<IDataObject> second)
		{
			return first == null ? second : second == null ? first : first.Concat(second);
		}

		/// <summary>
		/// The images and frames of the study the presentation state is in that it references (the series are the
		/// children of the study's examinations; all images of a series whose item lists no image); null when it is
		/// not in a study.
		/// </summary>
		public static IList<IDataObject> FindAllReferencedImageFrames(IDataObject presentationState)
		{
			// Walks up to the nearest study; a state that is not hierarchical gives null.
			IHierarchicalDataObject study = presentationState as IHierarchicalDataObject;
			while (study != null && !study.IsKindOfType("Study"))
				study = study.Parent;
			if (study == null)
				return null;
			List<IDataObject> imageFrames = new List<IDataObject>();
			foreach (IDataObject seriesReference in DAIUtil.GetDataObjectArrayValue(presentationState, ReferencedSeriesSequenceTag) ?? new IDataObject[0])
			{
				IDictionary<string, GenericSet<int>> references = BuildPsAspectReferencesMap(seriesReference, false);
				string seriesUid = DAIUtil.GetStringValue(seriesReference, SeriesInstanceUidTag);
				// Series are sought exactly two levels below the study. Every series with the UID
				// contributes.
				foreach (IHierarchicalDataObject series in study.Children.Cast<IHierarchicalDataObject>().SelectMany(examination => examination.Children.Cast<IHierarchicalDataObject>())
					.Where(series => DAIUtil.GetStringValue(series, SeriesInstanceUidTag) == seriesUid))
				{
					foreach (IHierarchicalDataObject image in series.Children)
					{
						GenericSet<int> frames = null;
						// Unlisted images are skipped. When the series item lists no image,
						// references is null and every image is taken whole.
						if (references != null && !references.TryGetValue(DAIUtil.GetStringValue(image, DataSetTags.SOP_INSTANCE_UID) ?? "", out frames))
							continue;
						if (frames == null)
							imageFrames.Add(image);
						else
							imageFrames.AddRange(image.Children.Cast<IDataObject>().Where(frame => frames.Contains((int)DAIUtil.GetUInt32Value(frame, FrameNumberTag))));
					}
				}
			}
			return imageFrames;
		}

		/// <summary>
		/// True when the two objects have the same attributes with equal values, items compared the same way;
		/// Referenced Image Sequences are left out, at every level.
		/// </summary>
		public static bool EqualsObjectByValue(IDataObject first, IDataObject second)
		{
			// Referenced Image Sequences are left out, so states with equal aspects for different
			// images compare equal.
			return DataObjectUtil.EqualsByValue(first, second, ReferencedImageSequenceTag);
		}

		/// <summary>
		/// The presentation states made by splitting the presentation state so that each holds at most one of
		/// each split aspect per image; the presentation state itself when it needs no split.
		/// </summary>
		public IList<IDataObject> SplitPresentationState(IDataObject presentationState, IDataObjectFactory factory)
		{
			return new PresentationStateSplitter(presentationState, factory).SplitPresentationState();
		}

		/// <summary>
		/// One presentation state joined from image-specific ones, each applying to the images it references.
		/// </summary>
		public static IDataObject JoinPresentationStates(IList<IDataObject> presentationStates)
		{
			// The lists run in parallel: joined[i] is the state that references imageFrames[i], so
			// a state appears once per image or frame it references.
			List<IDataObject> joined = new List<IDataObject>();
			List<IDataObject> imageFrames = new List<IDataObject>();
			foreach (IDataObject presentationState in presentationStates)
			{
				foreach (IDataObject imageFrame in CreateReferencedImageFrames(presentationState))
				{
					joined.Add(presentationState);
					imageFrames.Add(imageFrame);
				}
			}
			// The result comes from a new DataObjectFactory.
			return new PresentationStateJoin(joined.ToArray(), imageFrames.ToArray()).JoinImageSpecificPresentationStates(new DataObjectFactory());
		}

		/// <summary>
		/// Objects for the images and frames the presentation state references, each in a series object with the
		/// referenced series UID.
		/// </summary>
		private static IEnumerable<IDataObject> CreateReferencedImageFrames(IDataObject presentationState)
		{
			foreach (IDataObject seriesReference in DAIUtil.GetDataObjectArrayValue(presentationState, ReferencedSeriesSequenceTag) ?? new IDataObject[0])
			{
				DataObject series = (DataObject)DataItemsFactoryUtil.CreateDataObject("Series", null, null);
				DataItemsFactoryUtil.SetIString(series, SeriesInstanceUidTag, DAIUtil.GetStringValue(seriesReference, SeriesInstanceUidTag));
				foreach (IDataObject reference in DAIUtil.GetDataObjectArrayValue(seriesReference, ReferencedImageSequenceTag) ?? new IDataObject[0])
				{
					DataObject image = (DataObject)DataItemsFactoryUtil.CreateDataObject("Image", null, null);
					DataItemsFactoryUtil.SetIString(image, DataSetTags.SOP_INSTANCE_UID, DAIUtil.GetStringValue(reference, ReferencedSopInstanceUidTag));
					DataItemsFactoryUtil.SetIString(image, DataSetTags.SOP_CLASS_UID, DAIUtil.GetStringValue(reference, ReferencedSopClassUidTag));
					// Added to its series before being yielded, so every yielded object already
					// has its parents.
					series.AddChild(image);
					int[] frameNumbers = DAIUtil.GetInt32ArrayValue(reference, ReferencedFrameNumberTag);
					// An image without frame numbers is yielded itself. With frame numbers only
					// its frames are yielded, and an empty frame list yields nothing.
					if (frameNumbers == null)
						yield return image;
					foreach (int frameNumber in frameNumbers ?? new int[0])
					{
						DataObject frame = (DataObject)DataItemsFactoryUtil.CreateDataObject("Frame", null, null);
						frame.SetInt32(FrameNumberTag, ValueKind.Int32, ULVr, new[] { frameNumber });
						image.AddChild(frame);
						yield return frame;
					}
				}
			}
		}
	}
}

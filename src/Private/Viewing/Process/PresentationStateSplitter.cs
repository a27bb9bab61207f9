using System;
using System.Collections.Generic;
using System.Linq;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Log = Zentevik.EvvaVex.Private.Base.Utilities.Logging.Log;
using DAIUtil = Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DAIUtil;
using DataObjectToolkit = Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess.DataObjectToolkit;
using DataItemsFactoryUtil = Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DataItemsFactoryUtil;
using DataObjectUtil = Zentevik.EvvaVex.Private.Base.Utilities.DataAccess.DataObjectUtil;
using FailException = Zentevik.EvvaVex.Public.Exceptions.FailException;
using PmsDictionary = Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.Dictionary.Dictionary;
using Broker = Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Broker;
using IDataObject = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject;
using IDataObjectFactory = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObjectFactory;
using IDataObjectArray = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObjectArray;
using IDataAttributeValue = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataAttributeValue;
using IDataObjectWriteAccess = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObjectWriteAccess;
using IDataObjectAttributeModify = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObjectAttributeModify;
using IDataDictionary = Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataDictionary;
using IDataObjectTypeDefinition = Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IDataObjectTypeDefinition;
using IString = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IString;

namespace Zentevik.EvvaVex.Private.Viewing.Process
{
	/// <summary>
	/// This class is used to split the provided Presentation State into 
	/// multiple Presentation States based on the build-in business rule.
	/// </summary>
	public class PresentationStateSplitter
	{
		/// <summary>
		/// Inner class to hold the Referenced Image Sequence Splitting Information.
		/// </summary>
		private class ReferenceSplitter
		{
			protected internal IDictionary<uint, IList<int>> locationTable;
			protected internal int psIndex;
			private PresentationStateSplitter enclosingInstance;

			public ReferenceSplitter(PresentationStateSplitter enclosingInstance)
			{
				this.enclosingInstance = enclosingInstance;
				locationTable = new Dictionary<uint, IList<int>>();
			}

			/// <summary>
			/// Appends without checking, so the same pair can be recorded twice.
			/// </summary>
			virtual public void SetObjectIndex(uint tag, int objectIndex)
			{
				IList<int> objectIndices = null;
				if (!locationTable.TryGetValue(tag, out objectIndices))
				{
					objectIndices = new List<int>();
					locationTable[tag] = objectIndices;
				}
				objectIndices.Add(objectIndex);
			}
		}

		/// <summary>
		/// Inner class to hold Image Reference Splitting Information.
		/// </summary>
		private class ImageReferenceSplitter : ReferenceSplitter
		{
			internal readonly string sopClassUID;
			internal readonly string sopInstanceUID;
			internal readonly string seriesInstanceUID;
			internal IDictionary<int, FrameReferenceSplitter> frameToFrameRefHash;
			internal IDictionary<int, int> overlayOldToNewPSIndex;
			private PresentationStateSplitter enclosingInstance;
			private IDataObjectFactory dataObjectFactory;

			public ImageReferenceSplitter(PresentationStateSplitter enclosingInstance, string sopClass, string sopInstance, string seriesInstance, IDataObjectFactory factory)
				: base (enclosingInstance)
			{
				this.enclosingInstance = enclosingInstance;
				this.sopClassUID = sopClass;
				this.sopInstanceUID = sopInstance;
				this.seriesInstanceUID = seriesInstance;
				this.dataObjectFactory = factory;
			}

			/// <summary>
			/// Null when no frames are known. The order follows the dictionary's key enumeration,
			/// not the input order.
			/// </summary>
			virtual public int[] FrameNumbers
			{
				get
				{
					int[] frameNumbers = null;
					if (frameToFrameRefHash != null)
					{
						ICollection<int> keys = frameToFrameRefHash.Keys;
						frameNumbers = new int[keys.Count];
						keys.CopyTo(frameNumbers, 0);
					}
					return frameNumbers;
				}
			}

			/// <summary>
			/// Pushes each image's recorded references into the PStates chosen by Split. Frame
			/// references go to the frame's PState. The image's series-level entry is added only
			/// when no series frame references exist, meaning the frame hash is null or
			/// psImageReferenceDOT is present.
			/// </summary>
			virtual public void AddImageReferences()
			{
				IEnumerator<KeyValuePair<uint, IList<int>>> tagEnumerator = null;

				// for non-series specific references
				if (frameToFrameRefHash != null)
				{
					// for all frame references
					foreach (int frame in frameToFrameRefHash.Keys)
					{
						FrameReferenceSplitter frameRef = frameToFrameRefHash[frame];
						tagEnumerator = frameRef.locationTable.GetEnumerator();
						// for all the tags referencing the image-frame pair
						while (tagEnumerator.MoveNext())
						{
							uint tag = tagEnumerator.Current.Key;
							// for all the objects referencing the image-frame pair
							foreach (int index in tagEnumerator.Current.Value)
							{
								enclosingInstance.splitPS[frameRef.psIndex].AddImageReference(sopClassUID, sopInstanceUID, seriesInstanceUID, frame, tag, index);
							}
						}
						// When a frame has left PState 0, the image-level entries are repeated for
						// it, so objects referencing the whole image also reference that frame in
						// the new PState.
						if (frameRef.psIndex != 0)
						{
							tagEnumerator = locationTable.GetEnumerator();
							while (tagEnumerator.MoveNext())
							{
								uint tag = tagEnumerator.Current.Key;
								// for all the objects referencing the image-frame pair
								foreach (int index in tagEnumerator.Current.Value)
								{
									enclosingInstance.splitPS[frameRef.psIndex].AddImageReference(sopClassUID, sopInstanceUID, seriesInstanceUID, frame, tag, index);
								}
							}
						}
					}
				}

				// for the series specific references
				if (!HasSeriesFrameReferences())
				{
					// One image reference object with no frames is shared by every PState entry
					// added below.
					IDataObject imageRefDataObject = PresentationStateUtilities.CreateImageReference(sopClassUID, sopInstanceUID, null, null, dataObjectFactory);
					tagEnumerator = locationTable.GetEnumerator();
					// For all tags referencing the image
					while (tagEnumerator.MoveNext())
					{
						uint tag = tagEnumerator.Current.Key;
						// for all the objects referencing the image
						foreach (int index in tagEnumerator.Current.Value)
						{
							enclosingInstance.splitPS[psIndex].AddImageReference(imageRefDataObject, seriesInstanceUID, tag, index);
						}
					}
				}
			}

			/// <summary>
			/// Replaces any existing frame hash. A repeated frame number overwrites its entry, so
			/// Count can be smaller than frames.Length.
			/// </summary>
			virtual public void InitializeFrameRefs(int[] frames, int index)
			{
				frameToFrameRefHash = new Dictionary<int, FrameReferenceSplitter>();
				for (int i = 0; i < frames.Length; i++)
				{
					FrameReferenceSplitter frameRefInfo = new FrameReferenceSplitter(enclosingInstance, frames[i]);
					frameRefInfo.SetObjectIndex(PresentationStateSplitter.psImageReferenceDOT, index);
					frameToFrameRefHash[frames[i]] = frameRefInfo;
				}
			}

			/// <summary>
			/// True only when the image has frame references but no whole-image entry in the series
			/// sequence.
			/// </summary>
			virtual public bool HasSeriesFrameReferences()
			{
				if (frameToFrameRefHash == null)
				{
					return false;
				}
				else if (!locationTable.ContainsKey(PresentationStateSplitter.psImageReferenceDOT))
				{
					return true;
				}
				return false;
			}

			/// <summary>
			/// Moves whole-image counts for every (tag, index) pair that references this image.
			/// </summary>
			virtual public void UpdateCount(PState pState, bool isIncrement)
			{
				IEnumerator<KeyValuePair<uint, IList<int>>> tagEnumerator = locationTable.GetEnumerator();
				while (tagEnumerator.MoveNext())
				{
					uint tag = tagEnumerator.Current.Key;
					foreach (int objIndex in tagEnumerator.Current.Value)
					{
						pState.UpdateRefCount(sopInstanceUID, tag, objIndex, false, isIncrement);
					}
				}
			}
		}

		/// <summary>
		/// Inner class to hold Frame Reference Splitting Information.
		/// </summary>
		private class FrameReferenceSplitter : ReferenceSplitter
		{
			private PresentationStateSplitter enclosingInstance;
			private int frameNumber;

			public FrameReferenceSplitter(PresentationStateSplitter enclosingInstance, int frame)
				: base (enclosingInstance)
			{
				this.enclosingInstance = enclosingInstance;
				this.frameNumber = frame;
			}

			/// <summary>
			/// Adjusts the frame counts for the objects that reference this frame, and also for
			/// those referencing the whole image. The Dictionary indexer throws
			/// KeyNotFoundException for an unknown instance.
			/// </summary>
			virtual public void UpdateCount(PState pState, string sopInstance, bool isIncrement)
			{
				IEnumerator<KeyValuePair<uint, IList<int>>> tagEnumerator = locationTable.GetEnumerator();
				while (tagEnumerator.MoveNext())
				{
					uint tag = tagEnumerator.Current.Key;
					foreach (int objIndex in tagEnumerator.Current.Value)
					{
						pState.UpdateRefCount(sopInstance, tag, objIndex, true, isIncrement);
					}
				}

				// also we need to update the corresponding referencedImageSeqInfo
				ImageReferenceSplitter imageRef = enclosingInstance.sopInstanceToImageReferenceHash[sopInstance];
				IDictionary<uint, IList<int>> imageRefTable = imageRef.locationTable;
				tagEnumerator = imageRefTable.GetEnumerator();
				while (tagEnumerator.MoveNext())
				{
					uint tag = tagEnumerator.Current.Key;
					foreach (int objIndex in tagEnumerator.Current.Value)
					{
						pState.UpdateRefCount(sopInstance, tag, objIndex, true, isIncrement);
					}
				}
			}
		}

		/// <summary>
		/// Inner class to hold PState Splitting Information.
		/// </summary>
		internal class PState
		{
			private PresentationStateSplitter enclosingInstance;
			private IDictionary<uint, IList<TagObject>> tagToObjectsMap;
			private IDataObjectFactory dataObjectFactory;

			public PState(PresentationStateSplitter enclosingInstance, IDataObjectFactory factory)
			{
				this.enclosingInstance = enclosingInstance;
				dataObjectFactory = factory;
				tagToObjectsMap = new Dictionary<uint, IList<TagObject>>();
			}

			/// <summary>
			/// Looks up an entry by object index within the tag. Whole-image references change
			/// refCount by one. Frame references change the per-image frame count. A missing entry
			/// is created by increments and by frame updates, but a whole-image decrement of a
			/// missing entry throws.
			/// </summary>
			virtual public void UpdateRefCount(string sopInstance, uint tag, int index, bool hasFrames, bool isIncrement)
			{
				TagObject tObj;
				IList<TagObject> tagObjs = null;
				if (!tagToObjectsMap.TryGetValue(tag, out tagObjs))
				{
					tagObjs = new List<TagObject>();
					tagToObjectsMap[tag] = tagObjs;
				}
				else
				{
					foreach (TagObject existingTObj in tagObjs)
					{
						if (existingTObj.objIndex == index)
						{
							if (!hasFrames)
							{
								if (isIncrement)
								{
									++existingTObj.refCount;
								}
								else
								{
									--existingTObj.refCount;
								}
							}
							else
							{
								UpdateFrameCount(existingTObj, sopInstance, isIncrement);
							}
							return;
						}
					}
				}
				if (hasFrames)
				{
					tObj = new TagObject(enclosingInstance, tag, index, 0, null);
					UpdateFrameCount(tObj, sopInstance, isIncrement);
				}
				else if (isIncrement)
				{
					tObj = new TagObject(enclosingInstance, tag, index, 1, null);
				}
				else
				{
					string message = "trying to decrement a count which does not exist";
					Log.LogNonRecoverableError(LogEvent.psSplit, message);
					throw new FailException(message);
				}
				tagObjs.Add(tObj);
			}

			/// <summary>
			/// The per-image frame count never goes below zero. A decrement at zero is ignored, so
			/// 2 increments and 3 decrements leave 0.
			/// </summary>
			private void UpdateFrameCount(TagObject obj, string sopInstance, bool isIncrement)
			{
				int imageTotalFrameCount = 0;

				if (obj.imageToTotalFrameCountHash == null)
				{
					obj.imageToTotalFrameCountHash = new Dictionary<string, int>(StringComparer.Ordinal);
				}
				else
				{
					obj.imageToTotalFrameCountHash.TryGetValue(sopInstance, out imageTotalFrameCount);
				}

				if (isIncrement)
				{
					obj.imageToTotalFrameCountHash[sopInstance] = imageTotalFrameCount + 1;
				}
				else
				{
					if (imageTotalFrameCount != 0)
						obj.imageToTotalFrameCountHash[sopInstance] = imageTotalFrameCount - 1;
				}
			}

			/// <summary>
			/// Always appends, so a repeated index adds a second entry. Lookups by index stop at
			/// the first matching entry.
			/// </summary>
			virtual public void AddTagObject(uint tag, int index, int count, IDictionary<string, int> imageToFramesCount)
			{
				if (tagToObjectsMap != null)
				{
					IList<TagObject> tagObjList = null;
					if (!tagToObjectsMap.TryGetValue(tag, out tagObjList))
					{
						tagObjList = new List<TagObject>();
						tagToObjectsMap[tag] = tagObjList;					
					}
					TagObject tagObj = new TagObject(enclosingInstance, tag, index, count, imageToFramesCount);
					tagObjList.Add(tagObj);
				}
			}

			/// <summary>
			/// On the first call the array is sized to refCount plus the number of images with at
			/// least one frame. The frame slots are filled later by Finalise. Example: refCount 3
			/// and frame counts {a:2, b:0} give length 4. Writing past the array end throws
			/// IndexOutOfRangeException. Every TagObject in the list with a matching index receives
			/// the reference.
			/// </summary>
			virtual public void AddImageReference(IDataObject imageRefDataObject, string seriesUID, uint tag, int index)
			{
				IList<TagObject> tagOBjList = null;
				tagToObjectsMap.TryGetValue(tag, out tagOBjList);
				if (tagOBjList != null)
				{
					foreach (TagObject tObj in tagOBjList)
					{
						if (tObj.objIndex == index)
						{
							if (tag == psImageReferenceDOT && tObj.seriesInstanceUID == null)
							{
								tObj.seriesInstanceUID = seriesUID;
							}

							if (tObj.imageReferences == null)
							{
								int count = 0;
								if (tObj.imageToTotalFrameCountHash != null)
								{
									count = tObj.refCount + GetCountOfImageWithFrameReferences(tObj);
								}
								else
								{
									count = tObj.refCount;
								}
								tObj.imageReferences = new IDataObject[count];
							}
							tObj.imageReferences[tObj.actCount++] = imageRefDataObject;
						}
					}
				}
			}

			/// <summary>
			/// Collects frame numbers per image rather than building references. The frames array
			/// is sized from imageToTotalFrameCountHash for this image, so UpdateFrameCount must
			/// already have counted that image in this PState.
			/// </summary>
			virtual public void AddImageReference (string sopClassUID, string sopInstanceUID, string seriesUID, int frame, uint tag, int index)
			{
				IList<TagObject> tagOBjList = null;
				tagToObjectsMap.TryGetValue(tag, out tagOBjList);
				if (tagOBjList != null)
				{
					foreach (TagObject tObj in tagOBjList)
					{
						if (tObj.objIndex == index)
						{
							if (tag == psImageReferenceDOT && tObj.seriesInstanceUID == null)
							{
								tObj.seriesInstanceUID = seriesUID;
							}

							if (tObj.imageToFrameHash == null)
							{
								tObj.imageToFrameHash = new Dictionary<string,int[]>(StringComparer.Ordinal);
							}

							if (tObj.imageToActualFrameCountHash == null)
							{
								tObj.imageToActualFrameCountHash = new Dictionary<string,int>(StringComparer.Ordinal);
							}
						
							int[] frames = null;
							tObj.imageToFrameHash.TryGetValue(sopInstanceUID, out frames);
							if (frames == null)
							{
								int count = 0;
								tObj.imageToTotalFrameCountHash.TryGetValue(sopInstanceUID, out count);
								frames = new int[count];
							}
							int actCount = 0;
							tObj.imageToActualFrameCountHash.TryGetValue(sopInstanceUID, out actCount);
							frames[actCount] = frame;
							tObj.imageToActualFrameCountHash[sopInstanceUID] = actCount + 1;
							tObj.imageToFrameHash[sopInstanceUID] = frames;
						}
					}
				}
			}

			/// <summary>
			/// For the series-reference tags, turns the frames gathered per image into one image
			/// reference per image, carrying those frames. refCount is raised for each one so that
			/// CreatePresentationState keeps objects that reference frames only. Running it twice
			/// would append the references again.
			/// </summary>
			virtual public void Finalise()
			{
				// add image referneces in the presentation state 
				// for the ones with partial frame references
				for (int i = 0; i < psTagsWithSeriesReference.Length; ++i)
				{
					uint tag = psTagsWithSeriesReference[i];  
					IList<TagObject> tagObjs = null;
					tagToObjectsMap.TryGetValue(tag, out tagObjs);
					if (tagObjs != null)
					{
						foreach (TagObject tObj in tagObjs)
						{
							if (tObj.imageToFrameHash != null)
							{
								IEnumerator<KeyValuePair<string,int[]>> enumerator = tObj.imageToFrameHash.GetEnumerator();
								while (enumerator.MoveNext())
								{
									string sopInstanceUID = enumerator.Current.Key;
									int[] frames = enumerator.Current.Value;
									ImageReferenceSplitter refInfo = null;
									enclosingInstance.sopInstanceToImageReferenceHash.TryGetValue(sopInstanceUID, out refInfo);
									IDataObject imgRefDataObj = PresentationStateUtilities.CreateImageReference(refInfo.sopClassUID, sopInstanceUID, frames, null, dataObjectFactory);
									// Sized here only if no whole-image reference was added
									// earlier. Otherwise the array from AddImageReference already
									// reserved one slot per image with frames.
									if (tObj.imageReferences == null)
									{
										int count = GetCountOfImageWithFrameReferences(tObj);
										tObj.imageReferences = new IDataObject[count];
									}
									tObj.imageReferences[tObj.actCount++] = imgRefDataObj;
									tObj.refCount++;
								}
							}
						}
					}
				}
			}

			/// <summary>
			/// Returns null when this PState refers to no image; the caller then drops it. The
			/// output object is created lazily, only once some object has a nonzero refCount.
			/// Objects without image references are appended only if it already exists.
			/// </summary>
			virtual public IDataObject CreatePresentationState()
			{
				IDataObject ps = null;
				// create arrays for reference sequences such as
				// referencedImageSequence, which may need
				// more than one item in the array sequence
				// This problem will arise when a presentation state
				// refers to an image that is split between to 2 presentation
				// states, we then need to have both references in the presentation state.
				for (int i = 0; i < psTagsWithSeriesReference.Length; ++i)
				{
					IList<TagObject> tagObjs = null;
					tagToObjectsMap.TryGetValue(psTagsWithSeriesReference [i], out tagObjs);
					if (tagObjs != null)
					{
						var tagDataObjectArray = new IDataObject [tagObjs.Count];
						IEnumerator<TagObject> enumerator = tagObjs.GetEnumerator();
						int length = 0;
						bool psWithImgRef = false;
						while (enumerator.MoveNext())
						{
							TagObject tObj = enumerator.Current;
							// dont fill in the empty ReferencedImageSequence when the count is zero.
							if (psTagsWithSeriesReference[i] == PresentationStateSplitter.psImageReferenceDOT && tObj.refCount == 0 && tagObjs.Count == 1 && tObj.imageToTotalFrameCountHash == null)
							{ 
								// empty out the imageReferenceSequence since the psIndex we have
								// corresponds to the image of the Presentation State.
								return null; 
							}
							if (tObj.refCount != 0)
							{
								psWithImgRef = true;
								tagDataObjectArray[length] = GetTagDataObject(tObj);
								++length;
							}
						}
						if (psWithImgRef)
						{
							ps = AddToPS(ps, tagDataObjectArray, psTagsWithSeriesReference [i], length);
						}
					}
				}

				// globalLocationTable is shared by all PStates, so every output receives these
				// objects. They are the live elements of the original, not copies.
				for (int i = 0; i < presentationStateTags.Length; ++i)
				{
					uint tag = presentationStateTags[i];
					IList<int> indices = null;
					enclosingInstance.globalLocationTable.TryGetValue(tag, out indices);
					if (indices != null)
					{
						var tagDataObjectArray = new IDataObject [indices.Count];
						int index = 0;
						IEnumerator<int> indexEnumerator = indices.GetEnumerator();
						while (indexEnumerator.MoveNext())
						{
							int objIndex = indexEnumerator.Current;
							IDataObject dataObject = enclosingInstance.GetArrayElementWithoutCopy(tag, objIndex);
							if (dataObject != null)
							{
								tagDataObjectArray[index++] = dataObject;
							}
							else
							{
								string message = "Requested Tag Data Object does not exist";
								Log.LogNonRecoverableError(LogEvent.psSplit, message);
								throw new FailException(message);
							}
						}
						if (ps != null)
						{
							ps = AddToPS(ps, tagDataObjectArray, tag, index);
						}
					}
				}
				return ps;
			}

			/// <summary>
			/// Appends to any value the tag already has, and creates the output object from the
			/// original on first use. Only the first length items are taken.
			/// </summary>
			private IDataObject AddToPS(IDataObject presState, IDataObject[] tagDataObjectArray, uint tag, int length)
			{
				if (presState == null)
				{
					presState = PresentationStateUtilities.CreateEmptyPresentationState(enclosingInstance.originalPresentationState, null, dataObjectFactory);
				}
				IDataObject[] objArray =  new IDataObject[length];
				for (int i = 0; i < length; ++i)
				{
					objArray[i] = tagDataObjectArray[i];
				}
				((IDataObjectWriteAccess) presState).SetDataObject(tag, ObjectTypeID.DataObject, AttributeTypeID.AT_OB, (DAIUtil.GetDataObjectArrayValue(presState, tag) ?? new IDataObject[0]).Concat(objArray).ToArray());
				return presState;
			}

			/// <summary>
			/// The original element's image reference sequence is cleared in place before copying,
			/// so the copy does not carry the old nested references. Only non-splittable tags and
			/// the overlay record get the gathered references back. Other splittable objects leave
			/// without any.
			/// </summary>
			virtual public IDataObject GetTagDataObject(TagObject tagObj)
			{
				uint tag = tagObj.tag;
				if (tag == psImageReferenceDOT)
				{
					IDataObject imagesPerSeriesRef = null;
					if (dataObjectFactory == null)
					{
						imagesPerSeriesRef = DataItemsFactoryUtil.CreateDataObject("ImagesPerSeriesReference", null, "DEFAULT");
					}
					else
					{
						imagesPerSeriesRef = dataObjectFactory.CreateDataObject("ImagesPerSeriesReference");
					}
					((IDataObjectWriteAccess) imagesPerSeriesRef).SetDataObject(PresentationStateSplitter.psReferencedImageSequence, ObjectTypeID.DataObject, AttributeTypeID.AT_OB, GetMostApplicableImageReferences(tagObj.imageReferences));
					((IDataObjectWriteAccess) imagesPerSeriesRef).SetString(PresentationStateSplitter.psSeriesInstanceUID, CSVersion.Version_3, RepeatingElementVM.ONE_N, new string[]{tagObj.seriesInstanceUID});
					return imagesPerSeriesRef;
				}
				IDataObject objectInArray = enclosingInstance.GetArrayElementWithoutCopy(tag, tagObj.objIndex);
				if (objectInArray != null)
				{
					((IDataObjectAttributeModify) objectInArray).SetAttributeValue(PresentationStateSplitter.psReferencedImageSequence, ObjectTypeID.DataObject, AttributeTypeID.AT_OB, null);
				}
				else
				{
					string message = "Requested Tag Data Object does not exist";
					Log.LogNonRecoverableError(LogEvent.psSplit, message);
					throw new FailException(message);
				}
				IDataObject outObj = DataItemsFactoryUtil.CopyDataObjectViaFactory(objectInArray, null, dataObjectFactory);
				((IDataObjectWriteAccess) outObj).RemoveTag(psReferencedImageSequence);
				if (!PresentationStateUtilities.IsPresentationStateSplittableTag(tag) || tag == psOverlayRecord)
				{
					((IDataObjectWriteAccess) outObj).SetDataObject(PresentationStateSplitter.psReferencedImageSequence, ObjectTypeID.DataObject, AttributeTypeID.AT_OB, tagObj.imageReferences);
				}
				return outObj;
			}

			/// <summary>
			/// This function is used to seggregate/remove multi-frame references,
			/// when individual-frame references to the same sop instance are present.
			/// </summary>
			/// <param name="inObjectArray"></param>
			/// <returns></returns>
			private IDataObject[] GetMostApplicableImageReferences(IDataObject[] inObjectArray)
			{
				IDictionary<string, IDataObject> sopInstances = new Dictionary<string, IDataObject>(10);
				if (inObjectArray != null)
				{
					if (inObjectArray.Length > 1)
					{
						foreach(IDataObject imageReference in inObjectArray)
						{
							string sopInstanceUIDVal = DAIUtil.GetStringValue(imageReference, PresentationStateSplitter.psRefSOPInstanceUID);
							if (!sopInstances.ContainsKey(sopInstanceUIDVal))
							{
								sopInstances.Add(sopInstanceUIDVal, imageReference);	
							}
						}
						ICollection<IDataObject> sopInstCollection = sopInstances.Values;
						IDataObject[] reducedImgRefarray = new IDataObject[sopInstCollection.Count];
						sopInstCollection.CopyTo(reducedImgRefarray, 0);
						return reducedImgRefarray;
					}
					return inObjectArray;
				}
				return null;
			}

			/// <summary>
			/// Counts images that still have at least one frame.
			/// </summary>
			virtual public int GetCountOfImageWithFrameReferences (TagObject tObj)
			{
				int count = 0;
				IEnumerator<KeyValuePair<string, int>> enumerator = tObj.imageToTotalFrameCountHash.GetEnumerator();
				while (enumerator.MoveNext())
				{
					int frameCount = enumerator.Current.Value;
					if (frameCount > 0)
					{
						++count;
					}
				}
				return count;
			}
		}

		/// <summary>
		/// Inner class to hold Tag Splitting Information.
		/// </summary>
		internal class TagObject
		{
			private PresentationStateSplitter enclosingInstance;
			internal string seriesInstanceUID;
			internal uint tag;
			internal int objIndex;
			internal int actCount;
			internal int refCount;
			internal IDataObject[] imageReferences;
			internal IDictionary<string, int[]> imageToFrameHash;
			internal IDictionary<string, int> imageToTotalFrameCountHash;
			internal IDictionary<string, int> imageToActualFrameCountHash;

			public TagObject(PresentationStateSplitter enclosingInstance, uint tagValue, int index, int count, IDictionary<string, int> imageToFramesCount)
			{
				this.enclosingInstance = enclosingInstance;
				this.tag = tagValue;
				this.objIndex = index;
				this.actCount = 0;
				this.refCount = count;
				// The dictionary is stored as passed. Callers reset their local reference
				// afterwards, so it is not shared between objects.
				imageToTotalFrameCountHash = imageToFramesCount;
			}
		}

		private const uint psImageReferenceDOT = 0x00081115;
		/// <summary>
		/// Same value as psImageReferenceDOT, so the two names are interchangeable.
		/// </summary>
		private const uint psReferencedSeriesSequenceDOT = 0x00081115;
		private const uint psReferencedImageSequence = 0x00081140;
		private const uint psRefSOPClassUID = 0x00081150;
		private const uint psRefSOPInstanceUID = 0x00081155;
		private const uint psReferenceFrameNumber = 0x00081160;
		private const uint psSeriesInstanceUID = 0x0020000E;
		private const uint psOverlayRecord = 0x20011065;

		private static readonly uint[] presentationStateNonSplitTags = {
			0x00283110,
			0x0070005A,
			0x00700001,
			0x00700060,
			0x2001106F,
			0x2001106B,
			0x20011079,
			0x40015510,
			0x2001113C
		};

		/// <summary>
		/// This is the non-split list plus four more tags. Split walks it in order, and that order
		/// decides which object receives which PState index.
		/// </summary>
		private static readonly uint[] presentationStateAllTags = {
			0x2001106A,
			0x20011069,
			0x20011068,
			0x20011065,
			0x00283110,
			0x0070005A,
			0x00700001,
			0x00700060,
			0x2001106F,
			0x2001106B,
			0x20011079,
			0x40015510,
			0x2001113C
		};

		/* Mandatory tags for PS IOD which need to be present in all RG instances */
		private static readonly uint[] psMandatoryTags = {
			0x00080012,
			0x00080013,
			0x00200013,
			0x00080018,
			0x00080016,
			0x00700080,
			0x00081115
		};

		readonly int split = 1;
		readonly int noSplit = 2;
		readonly int dontKnow = 3;

		/// <summary>
		/// Used only as initial capacity, not as a limit.
		/// </summary>
		int maxNumberOfPS = 100;
		/// <summary>
		/// zeroPSIndex is the target for the next move out of PState 0, and latestPSIndex is the
		/// next unused index. zeroPSIndex stays lower than latestPSIndex.
		/// </summary>
		int zeroPSIndex = 1;
		int latestPSIndex = 2;

		IDictionary<int, PState> splitPS; 
		IDictionary<string, ImageReferenceSplitter> sopInstanceToImageReferenceHash;

		/// <summary>
		/// These are static but assigned in every constructor, and PState reads them through the
		/// class.
		/// </summary>
		static uint[] presentationStateSplitTags;
		static uint[] psTagsWithSeriesReference;
		static uint[] presentationStateTags;
		IDictionary<uint, IList<int>> globalLocationTable;
		/// <summary>
		/// Cleared after each object in Split, so this mapping only groups the references of one
		/// object.
		/// </summary>
		IDictionary<int, int> oldToNewPSIndex; 
		bool changeZeroPSIndex = false;
		IDataObject originalPresentationState;
		IDataObject duplicatePresentationState;
		IDataObjectFactory dataObjectFactory;
		
		/// <summary>
		/// Presentation State Splitter Constructor.
		/// </summary>
		/// <param name="sourcePState">Source Presentation State to be Split.</param>
		public PresentationStateSplitter(IDataObject sourcePState, IDataObjectFactory factory)
		{
			originalPresentationState = sourcePState;
			dataObjectFactory = factory;
			PresentationStateSplitter.presentationStateTags = PresentationStateUtilities.PresentationStateSequenceTags;
			PresentationStateSplitter.psTagsWithSeriesReference = PresentationStateUtilities.PSTagsWithSeriesReference;
			PresentationStateSplitter.presentationStateSplitTags = PresentationStateUtilities.PresentationStateSplitTags;
			globalLocationTable = new Dictionary<uint, IList<int>>();
		}

		/// <summary>
		/// Split the Presentation State based on the Referenced Images and associated Frames.
		/// </summary>
		virtual public IList<IDataObject> SplitPresentationState()
		{
			int splitDecision = MustSplit();
			if (splitDecision == noSplit)
			{
				IList<IDataObject> objList = new List<IDataObject>();
				objList.Add(originalPresentationState);
				return objList;
			}
			InitialiseAllImageReferences();
			bool imageSplitPossible = UpdatePSTagLocation(presentationStateSplitTags);
			if (splitDecision == dontKnow && !imageSplitPossible)
			{
				IList<IDataObject> objList = new List<IDataObject>();
				objList.Add(originalPresentationState);
				return objList;
			}
			UpdatePSTagLocation(presentationStateNonSplitTags);
			Split();
			IList<IDataObject> psList = MoveTagsToSplitPS();
			return psList;		
		}

		/// <summary>
		/// Check if the Presentation State Must be Split.
		/// </summary>
		/// <returns></returns>
		private int MustSplit()
		{
			for (int i = 0; i < presentationStateSplitTags.Length; )
			{
				uint tag = presentationStateSplitTags[i];
				i++;
				IDataObjectArray dataArr = (IDataObjectArray) DataObjectToolkit.GetAttributeValue(originalPresentationState, tag);
				if (dataArr != null)
				{
					int count = dataArr.NrOfElements;
					if (count > 0 && tag != PresentationStateSplitter.psOverlayRecord && count > 1)
					{
						return split;
					}
				}
			}
			int imageReferenceCountInPS = SeriesImageReferenceCount;
			for (int i = 0; i < presentationStateSplitTags.Length; i++) 
			{
				uint dot = presentationStateSplitTags[i];
				IDataObjectArray partLayerSeqObj = (IDataObjectArray) DataObjectToolkit.GetAttributeValue(originalPresentationState, dot);
				if (partLayerSeqObj != null)
				{
					int count = partLayerSeqObj.NrOfElements;
					if (count > 0)
					{
						for (int ic = 0; ic < count; ic++)
						{
							IDataObjectArray refImageSeqObj = (IDataObjectArray) DataObjectToolkit.GetAttributeValue(partLayerSeqObj.get_Element(ic), PresentationStateSplitter.psReferencedImageSequence);
							if (refImageSeqObj != null)
							{
								int refImageSeqCount = refImageSeqObj.NrOfElements;
								if (refImageSeqCount != 0)
								{
									if (refImageSeqCount < imageReferenceCountInPS)
									{
										return split;
									}
									else if (refImageSeqCount != imageReferenceCountInPS)
									{
										string message = "invalid PS: has more aspect references than Series References";
										Log.LogNonRecoverableError(LogEvent.psSplit, message);
										throw new FailException(message);
									}
								}
							}
						}
					}
				}
			}
			return dontKnow;
		}

		/// <summary>
		/// Retrieves the Count of Total Count of References in the ReferencedImageSequence.
		/// </summary>
		private int SeriesImageReferenceCount 
		{
			get{
			int imageReferenceCountInPS = 0;
			IDataObjectArray refSerSeqObjSeriesArr = (IDataObjectArray) DataObjectToolkit.GetAttributeValue(originalPresentationState, PresentationStateSplitter.psReferencedSeriesSequenceDOT);
			if (refSerSeqObjSeriesArr == null || refSerSeqObjSeriesArr.NrOfElements == 0)
			{
				return 0;
			}
			int length = refSerSeqObjSeriesArr.NrOfElements;
			for (int i = 0; i < length; i++)
			{
				IDataObjectArray refImageSeqObj = (IDataObjectArray) DataObjectToolkit.GetAttributeValue(refSerSeqObjSeriesArr.get_Element(i), PresentationStateSplitter.psReferencedImageSequence);
				if (refImageSeqObj == null)
				{
					string message = "invalid PS: no references in ReferencedSeriesSequence";
					Log.LogNonRecoverableError(LogEvent.psSplit, message);
					throw new FailException(message);
				}
				imageReferenceCountInPS += refImageSeqObj.NrOfElements;
			}
			return imageReferenceCountInPS;
			}
		}

		/// <summary>
		/// Initialises the State for All Images, which Should be Placed
		/// in a Collection PState.
		/// </summary>
		private void InitialiseAllImageReferences()
		{
			int imageReferenceCount = 0;
			IDictionary<string, int> imagesOfSeriesRef = null;
			sopInstanceToImageReferenceHash = new Dictionary<string, PresentationStateSplitter.ImageReferenceSplitter>(StringComparer.Ordinal);
			splitPS = new Dictionary<int, PresentationStateSplitter.PState>(maxNumberOfPS);
			IDataAttributeValue referencedSerSeq = DataObjectToolkit.GetAttributeValue(originalPresentationState, PresentationStateSplitter.psReferencedSeriesSequenceDOT);
			if (referencedSerSeq == null)
			{
				return;
			}
			int length = referencedSerSeq.NrOfElements;
			IDataObjectArray referencedSerSeqobjs = (IDataObjectArray) referencedSerSeq;
			splitPS[0] = new PState(this, dataObjectFactory);
			// For all Series in the PState
			for (int i = 0; i < length; i++)
			{
				IDataObject seriesRefObj = referencedSerSeqobjs.get_Element(i);
				string seriesInstUID = DAIUtil.GetStringValue(seriesRefObj, PresentationStateSplitter.psSeriesInstanceUID);
				IDataAttributeValue refImageSeqObj = DataObjectToolkit.GetAttributeValue(seriesRefObj, PresentationStateSplitter.psReferencedImageSequence); 
				int refImageSeqCount = refImageSeqObj.NrOfElements;
				imageReferenceCount = refImageSeqCount;
				IDataObjectArray referencedImageSeqObjs = (IDataObjectArray) refImageSeqObj;
				// for all the Image and its references in the Series
				for (int j = 0; j < refImageSeqCount; j++)
				{
					IDataObject imageRefObj = referencedImageSeqObjs.get_Element(j);
					string sopClassUID = DAIUtil.GetStringValue(imageRefObj, PresentationStateSplitter.psRefSOPClassUID);
					String sopInstanceUID = DAIUtil.GetStringValue(imageRefObj, PresentationStateSplitter.psRefSOPInstanceUID);
					ImageReferenceSplitter imageRef = new ImageReferenceSplitter(this, sopClassUID, sopInstanceUID, seriesInstUID, dataObjectFactory);
					int[] frames = DAIUtil.GetInt32ArrayValue(imageRefObj, PresentationStateSplitter.psReferenceFrameNumber);
					if (frames != null)
					{
						imageRef.InitializeFrameRefs(frames, i);
						if (imagesOfSeriesRef == null)
						{
							imagesOfSeriesRef = new Dictionary<string, int>(StringComparer.Ordinal);
						}
						imagesOfSeriesRef[sopInstanceUID] = frames.Length;
						// A framed image is counted by frames in imagesOfSeriesRef instead of in
						// the whole-image count. Example: 4 images with one framed with 3 frames
						// gives count 3 and {uid:3}.
						--imageReferenceCount;
					}
					else
					{
						imageRef.SetObjectIndex(psImageReferenceDOT, i);
					}
					sopInstanceToImageReferenceHash[sopInstanceUID] = imageRef;
				}
				splitPS[0].AddTagObject(psImageReferenceDOT, i, imageReferenceCount, imagesOfSeriesRef);
				imagesOfSeriesRef = null;
			}
		}

		/// <summary>
		/// Update the 'PState Location' for the tags in the parameter,
		/// This method should be invoked for all the types of splits 
		/// in the won order. The sequence for invocation must be, 
		/// 1) Tags specific to individual frame splitting of images 
		///    (such a presentationStateSplitTags).
		/// 2) All the tags to split by individual image splitting (union of 
		///    all the tags excluding that has been split betweeen constituent
		///    presentation states by individual image splitting).
		/// This will result in every tag only having constituent presentation state
		/// that can sufficiently accommodate all instances of it as a whole.
		/// </summary>
		/// <param name="psTags">List of Tags To Split.</param>
		/// <returns></returns>
		private bool UpdatePSTagLocation(uint[] psTags)
		{
			IDictionary<string, int> imagesOfSeriesRef = null;
			bool imageSplitPossible = false;

			// For each of the Passed Tags
			for (int j = 0; j < psTags.Length; ++j)
			{
				uint psTag = psTags[j];
				IDataObjectArray pStateArr = (IDataObjectArray) DataObjectToolkit.GetAttributeValue(originalPresentationState, psTag);
				if (pStateArr != null)
				{
					int count = pStateArr.NrOfElements;
					// For all the Instances of the Tag
					for (int i = 0; i < count; ++i)
					{
						IDataObject currentObj = pStateArr.get_Element(i);

						// Get Tags That Referenced Images.
						IDataObjectArray imageReferenceSeq = (IDataObjectArray) DataObjectToolkit.GetAttributeValue(currentObj, psReferencedImageSequence);
						// No Tag Referenced Images
						if (imageReferenceSeq == null)
						{
							// Update the Global Position
							IList<int> idxs = null;
							if (!globalLocationTable.TryGetValue(psTag, out idxs))
							{
								idxs = new List<int>();
								globalLocationTable[psTag] = idxs;
							}
							idxs.Add(i);
						}
						// When the Tag References Images
						else
						{
							int imageRefSeqCount = imageReferenceSeq.NrOfElements;
							int position = imageRefSeqCount;
							// For every Referenced Image 
							for (int k = 0; k < imageRefSeqCount; ++k)
							{
								IDataObject imageRef = imageReferenceSeq.get_Element(k);

								// Get the UID and its Frame Reference Information
								IString imageUIDObj = (IString) DataObjectToolkit.GetAttributeValue(imageRef, psRefSOPInstanceUID);
								int[] imageRefFrames = DAIUtil.GetInt32ArrayValue(imageRef, psReferenceFrameNumber);

								// Get The Split State of the Referenced Image
								ImageReferenceSplitter imageRefInfo = sopInstanceToImageReferenceHash[imageUIDObj.Value];

								// When the Global Reference is Not Frame Level
								if (imageRefFrames == null)
								{
									// If Frame Reference for Series Exist for the Image
									if (imageRefInfo.HasSeriesFrameReferences())
									{
										// Get Frames
										imageRefFrames = imageRefInfo.FrameNumbers;
									}
									// Else There are No Frame Reference in Series
									else
									{
										// Update the Reference Image Global References
										imageRefInfo.SetObjectIndex(psTag, i);
									}
								}

								// When there are References to Frames
								if (imageRefFrames != null)
								{
									IDictionary<int, FrameReferenceSplitter> framesToFrameHash = imageRefInfo.frameToFrameRefHash;
									if (framesToFrameHash == null)
									{
										framesToFrameHash = new Dictionary<int, FrameReferenceSplitter>();
									}
									// A split is possible when a splittable, non-overlay tag names
									// a different number of frames than already known, or adds a
									// new frame.
									if (PresentationStateUtilities.IsPresentationStateSplittableTag(psTag) && psTag != psOverlayRecord && framesToFrameHash.Count != imageRefFrames.Length)
									{
										imageSplitPossible = true;
									}

									// For each of the Frame
									for (int l = 0; l < imageRefFrames.Length; l++)
									{
										// Get Frame Information and if doesn't exist
										FrameReferenceSplitter imageFrameInfo = null;
										if (!framesToFrameHash.TryGetValue(imageRefFrames[l], out imageFrameInfo))
										{
											// Check to  See if the Frame Contains Other Series Frame Reference.
											if (imageRefInfo.HasSeriesFrameReferences())
											{
												string message = "invalid PS: aspect contains frames other than those mentioned in PS Series Reference";
												Log.LogNonRecoverableError(LogEvent.psSplit, message);
												throw new FailException(message);
											}

											// Create and Update the FrameReferenceSplitter and Index
											imageFrameInfo = new FrameReferenceSplitter(this, imageRefFrames[l]);
											if (PresentationStateUtilities.IsPresentationStateSplittableTag(psTag) && psTag != psOverlayRecord)
											{
												imageSplitPossible = true;
											}
											framesToFrameHash[imageRefFrames[l]] = imageFrameInfo;
										}
										imageFrameInfo.SetObjectIndex(psTag, i);
									}

									// Update the Image's Series Frame Reference
									if (imagesOfSeriesRef == null)
									{
										imagesOfSeriesRef = new Dictionary<string, int>(StringComparer.Ordinal);
									}
									imagesOfSeriesRef[imageRefInfo.sopInstanceUID] = imageRefFrames.Length;
									--position;
									// The new hash is written back to the image, which makes
									// FrameNumbers non-null for later calls.
									imageRefInfo.frameToFrameRefHash = framesToFrameHash;
								}							
							}
							splitPS[0].AddTagObject(psTag, i, position, imagesOfSeriesRef);
							imagesOfSeriesRef = null;
						}
					}
				}
			}
			return imageSplitPossible;
		}

		/// <summary>
		/// Split the Presentation State.
		/// </summary>
		virtual public void Split()
		{
			// for each tag object
			for (int l = 0; l < presentationStateAllTags.Length; ++l)
			{
				uint tag = presentationStateAllTags[l];
				bool isSplittableTag = PresentationStateUtilities.IsPresentationStateSplittableTag(tag);
				IDataObjectArray pStateArr = (IDataObjectArray) DataObjectToolkit.GetAttributeValue(originalPresentationState, tag);
				if (pStateArr != null)
				{
					int count = pStateArr.NrOfElements;
					// for each instance of the tag
					for (int i = 0; i < count; ++i)
					{
						IDataObject currentObj = pStateArr.get_Element(i);
						IDataObjectArray imageRefSeq = (IDataObjectArray) DataObjectToolkit.GetAttributeValue(currentObj, psReferencedImageSequence);
						// when there are references to image in the pstate
						if (imageRefSeq != null)
						{
							int imgRefSeqCount = imageRefSeq.NrOfElements;
							// for each image reference instance
							for (int j = 0; j < imgRefSeqCount; ++j)
							{
								IDataObject currentImageRefObj = imageRefSeq.get_Element(j);
								IString imgObjVal = (IString) DataObjectToolkit.GetAttributeValue(currentImageRefObj, psRefSOPInstanceUID);

								int[] fNums = DAIUtil.GetInt32ArrayValue(currentImageRefObj, psReferenceFrameNumber);

								// check to see if the split information exists for the image instance
								ImageReferenceSplitter refInfo = null;
								sopInstanceToImageReferenceHash.TryGetValue(imgObjVal.Value, out refInfo);

								int psIndex = 0;

								// when there are series level references to image instance
								if (fNums == null)
								{
									// when it is one of the splittable tag, and the reference is series level
									// this should not apply to ReferencedGraphicLayerSequence
									if (isSplittableTag)
									{
										// when there exist series level frames (applicable for parent image)
										if (refInfo.HasSeriesFrameReferences())
										{
											// take all frame numbers as there is series level reference to all frames
											fNums = refInfo.FrameNumbers;
										}
										// When there are Image Level Image Referneces
										else
										{
											// For each image instance other than the parent image
											// that lies in its own pstate may need to be separated
											// this breaks the continuity
											psIndex = refInfo.psIndex;
											int splitPSIndex = GetSplitPSIndex(psIndex);
											refInfo.psIndex = splitPSIndex;
											// create a new pstate for this newly created index if there does not exist
											if (!splitPS.ContainsKey(splitPSIndex))
											{
												splitPS[splitPSIndex] = new PState(this, dataObjectFactory);
											}
											// Counts move from the image's current PState to the
											// new one. UpdateRefCount throws FailException on the
											// decrement if the current PState holds no entry for
											// one of the image's (tag, index) pairs.
											refInfo.UpdateCount(splitPS[splitPSIndex], true);
											refInfo.UpdateCount(splitPS[psIndex], false);
										}
									}
								}
								// when there are frame level references to image instance
								if (fNums != null)
								{
									IDictionary<int, PresentationStateSplitter.FrameReferenceSplitter> frameToFrameRefHash = refInfo.frameToFrameRefHash;
									for (int k = 0; k < fNums.Length; ++k)
									{
										FrameReferenceSplitter frameRef = null;
										frameToFrameRefHash.TryGetValue(fNums[k], out frameRef);
										psIndex = frameRef.psIndex;
										int newPSIndex;
										if (isSplittableTag)
										{
											if (tag == psOverlayRecord)
											{
												newPSIndex = GetOverlaySplitPSIndex(imgObjVal.Value, psIndex);
											}
											else
											{
												newPSIndex = GetSplitPSIndex(psIndex);
											}
											frameRef.psIndex = newPSIndex;
											// create a new pstate for this newly created index if there does not exist
											if (!splitPS.ContainsKey(newPSIndex))
											{
												splitPS[newPSIndex] = new PState(this, dataObjectFactory);
											}
										}
										else
										{
											// A frame of a non-splittable tag is never given its
											// own PState. It follows its image, taking over the
											// image's index while the frame is still in PState 0.
											if (frameRef.psIndex == 0)
											{
												frameRef.psIndex = refInfo.psIndex; 
											}
											newPSIndex = frameRef.psIndex;
										}
										frameRef.psIndex = newPSIndex;
										if (!splitPS.ContainsKey(newPSIndex))
										{
											splitPS[newPSIndex] = new PState(this, dataObjectFactory);
										}
										// adjust the image instance with the information of which pstate it must go to.
										// since there exist more than one frame referenced for te image instance
										// in 2 or more separate pstates.
										frameRef.UpdateCount(splitPS[newPSIndex], imgObjVal.Value, true);
										// take away this frame ref as it now goes to a separate object may be
										frameRef.UpdateCount(splitPS[psIndex], imgObjVal.Value, false);
									}					
								}
							}
							// This runs once per object, after all its image references. If any
							// reference moved out of PState 0, the next object gets a fresh
							// zeroPSIndex. All references of this object share one target PState,
							// and a later object's references go to a different one. Clearing
							// oldToNewPSIndex applies the same per-object grouping to moves out of
							// non-zero PStates.
							if (changeZeroPSIndex)
							{
								zeroPSIndex = latestPSIndex;
								latestPSIndex++;
								changeZeroPSIndex = false;
							}
							oldToNewPSIndex = null;
						}
					}
				}
			}
		}

		/// <summary>
		/// This method does final population into the "consitutent" presentation state.
		/// </summary>
		/// <returns></returns>
		private IList<IDataObject> MoveTagsToSplitPS()
		{
			IList<IDataObject> psList = new List<IDataObject>();
			IEnumerator<ImageReferenceSplitter> enumerator = this.sopInstanceToImageReferenceHash.Values.GetEnumerator();
			while (enumerator.MoveNext())
			{
				ImageReferenceSplitter refInfo = enumerator.Current;
				refInfo.AddImageReferences();
			}
			for (int x = 0; x < presentationStateTags.Length; ++x)
			{
				uint tag = presentationStateTags[x];
				IDataObjectArray pStateArr = (IDataObjectArray) DataObjectToolkit.GetAttributeValue(originalPresentationState, tag);
				if (pStateArr != null)
				{
					int aspectCount = pStateArr.NrOfElements;
					for (int y = 0; y < aspectCount; ++y)
					{
						IDataObject aspect = pStateArr.get_Element(y);
						IDataObject[] imageReferences = DAIUtil.GetDataObjectArrayValue(aspect, psReferencedImageSequence);
						if (imageReferences != null)
						{
							((IDataObjectAttributeModify) aspect).SetAttributeValue(psReferencedImageSequence, ObjectTypeID.DataObject, AttributeTypeID.AT_OB, null);
						}
					}
				}
			}
			// The copy is taken after the clearing loop, so no aspect in it keeps an image
			// reference sequence. Mandatory and series-reference tags are removed next, so the
			// source for AddOtherPSAttributes no longer holds them.
			duplicatePresentationState = DataItemsFactoryUtil.CopyDataObject(originalPresentationState, null, null);
			for (int x = 0; x < psMandatoryTags.Length; x++) 
			{
				((IDataObjectWriteAccess) duplicatePresentationState).RemoveTag(psMandatoryTags[x]);
			}
			for (int x = 0; x < psTagsWithSeriesReference.Length; x++) 
			{
				((IDataObjectWriteAccess) duplicatePresentationState).RemoveTag(psTagsWithSeriesReference[x]);
			}
			// Every index ever handed out is below latestPSIndex, because zeroPSIndex is always
			// lower than it. This bound therefore reaches every PState.
			for (int i = 0; i < latestPSIndex; ++i)
			{
				PState pState = null;
				if (splitPS.TryGetValue(i, out pState))
				{
					pState.Finalise();
				}
			}
			for (int i = 0; i < latestPSIndex; ++i)
			{
				PState pState = null;
				splitPS.TryGetValue(i, out pState);
				if (pState != null)
				{
					IDataObject presStateDataObject = pState.CreatePresentationState();
					if (presStateDataObject != null)
					{
						presStateDataObject = AddOtherPSAttributes(presStateDataObject);
						psList.Add(presStateDataObject);
					}
				}
			}
			return psList;
		}

		/// <summary>
		/// Maps the index of the PState containing the original image
		/// that may contain tag objects referencing the image, to the new PState
		/// where the image will be placed.
		/// </summary>
		/// <param name="oldPSIndex">Current Location of the Image.</param>
		/// <returns>New Location for the Image.</returns>
		private int GetSplitPSIndex(int oldPSIndex)
		{
			int newPSIndex;
			if (oldPSIndex == 0)
			{
				newPSIndex = zeroPSIndex;
				changeZeroPSIndex = true;
			}
			else if (oldToNewPSIndex == null || !oldToNewPSIndex.ContainsKey(oldPSIndex))
			{
				newPSIndex = latestPSIndex;
				if (oldToNewPSIndex == null)
				{
					oldToNewPSIndex = new Dictionary<int, int>();
				}
				oldToNewPSIndex[oldPSIndex] = latestPSIndex;
				latestPSIndex++;
			}
			else
			{
				int index = oldToNewPSIndex[oldPSIndex];
				return index;
			}
			return newPSIndex;
		}


		/// <summary>
		/// In the case of OVERLAY that must be split, the image object
		/// in which it resides must stay in the same pstate chain,
		/// hence this function checks to see if the image object in
		/// which it lies, has been split or not.
		/// </summary>
		/// <param name="sopInstanceUID"></param>
		/// <param name="oldPSIndex"></param>
		/// <returns></returns>
		private int GetOverlaySplitPSIndex(string sopInstanceUID, int oldPSIndex)
		{
			int newPSIndex;
			ImageReferenceSplitter imageInfo = null;
			sopInstanceToImageReferenceHash.TryGetValue(sopInstanceUID, out imageInfo);
			IDictionary<int, int> imageToPSIndexRef = imageInfo.overlayOldToNewPSIndex;
			if (imageToPSIndexRef == null)
			{
				imageToPSIndexRef = new Dictionary<int, int>();
			}
			int newPSIndexForImage = 0;
			imageToPSIndexRef.TryGetValue(oldPSIndex, out newPSIndexForImage);
			// Zero means "not mapped yet". This works because a new index is never 0: zeroPSIndex
			// starts at 1 and latestPSIndex at 2.
			if (newPSIndexForImage == 0)
			{
				if (oldPSIndex == 0)
				{
					newPSIndex = zeroPSIndex;
					changeZeroPSIndex = true;
				}
				else
				{
					// This index is not recorded in oldToNewPSIndex, so GetSplitPSIndex does not
					// see it for the current object.
					newPSIndex = latestPSIndex++;
				}
				imageToPSIndexRef[oldPSIndex] = newPSIndex;
			}
			else
			{
				newPSIndex = newPSIndexForImage;
			}
			imageInfo.overlayOldToNewPSIndex = imageToPSIndexRef;
			return newPSIndex;
		}

		/// <summary>
		/// This method will take all the other attributes besides
		/// the list that was copied and copy the same to the splitted list of pstates.
		/// </summary>
		/// <param name="newPS"></param>
		/// <returns></returns>
		private IDataObject AddOtherPSAttributes(IDataObject newPS)
		{
			IDataDictionary dict = PmsDictionary.ZENNETODictionary;
			IDataObjectTypeDefinition psDef = dict.GetObjectTypeDefinition("PresentationState");
			DataObjectUtil.CopyAttributes(duplicatePresentationState, newPS, psDef, dict, true, false, 0x03, null);
			return newPS;
		}

		/// <summary>
		/// Returns the live element, so changes made through it alter the original. Null when the
		/// tag is absent or the index is past the end.
		/// </summary>
		private IDataObject GetArrayElementWithoutCopy(uint tag, int index)
		{
			IDataAttributeValue attribute = DataObjectToolkit.GetAttributeValue(originalPresentationState, tag);
			if (attribute == null)
			{
				return null;
			}
			int length = attribute.NrOfElements;
			if (index >= length)
			{
				return null;
			}
			IDataObjectArray objs = (IDataObjectArray) attribute;
			return objs.get_Element(index);
		}
	}
}

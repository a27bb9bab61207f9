/*
 * Cuts a multi-frame image dataset down to a chosen subset of frames and rewrites the presentation
 * states that point at it so that their frame references still match. Callers first register the
 * selected frame numbers per SOP instance UID with SetFrameNumbers, and any old-to-new UID pairs
 * with RegisterUIDs. FrameSelectionConversion then rewrites the image's per-frame angle, timing
 * and table vectors, plus its frame count, against that selection. UpdateImageReferences,
 * ReplaceInstanceUIDs and RemoveMask do the same for presentation states, reading the same two
 * shared maps. Missing mandatory data or inconsistent vectors are logged and raised as exceptions,
 * not repaired.
 */
using System;
using System.Collections;
using System.IO;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Viewing.Process
{
    public class FrameConverter
    {
        /// <summary>
        /// Maps an old SOP instance UID string to its replacement UID. ReplaceInstanceUIDs walks
        /// it, and a repeated old UID overwrites the earlier entry.
        /// </summary>
        private IDictionary oldUID2newUIDMapping;
        /// <summary>
        /// Maps a SOP instance UID to the IList of 1-based frame numbers selected from it. The
        /// position of a number in the list is its new frame number. Entries must be boxed ints,
        /// because CopyToIntArray casts each one to int.
        /// </summary>
        private IDictionary sopUID2FrameNumberMapping;
        /// <summary>
        /// Top-level presentation-state sequences whose nested image references
        /// UpdateImageReferences filters and renumbers.
        /// </summary>
        private static readonly uint[] presentationStateTags = new uint[]{ZennetoDictionaries.ReferencedSeriesSequence, ZennetoDictionaries.PresentationLUTVOILUT, 7340033U, 536940650U, 536940655U, 536940649U, ZennetoDictionaries.PresentationLUTModalityLUT, 536940651U, 536940665U, 536940645U};
        /// <summary>
        /// Tags that FrameSelectionConversion always removes from the converted image, on both the
        /// single-frame and multi-frame paths.
        /// </summary>
        private static readonly uint[] framePointerTags = new uint[]{2646032U, 2646048U, 2646050U};
        /// <summary>
        /// Tags that RemoveMask strips from a presentation state.
        /// </summary>
        private static readonly uint[] maskTags = new uint[]{2646290U, 2646288U, 2646273U, 2646416U, 2646292U, 2646304U};
        /// <summary>
        /// Module names looked up in the dictionary by RemoveModulebyName; every attribute the
        /// module defines is removed from a single-frame result.
        /// </summary>
        private static string CINEMODULE = "Cine";
        private static string MFIMAGEMODULE = "MFImage";
        /// <summary>
        /// Both maps start empty, so SetFrameNumbers must be called for an image before
        /// FrameSelectionConversion or UpdateImageReferences can find its selection.
        /// </summary>
        public FrameConverter()
        {
            this.oldUID2newUIDMapping = new Hashtable();
            this.sopUID2FrameNumberMapping = new Hashtable();
        }

        /// <summary>
        /// Folds the offset of the first selected frame into the base angle when only one frame is
        /// kept. A single shared increment is expanded into a per-frame vector when several frames
        /// are kept. Example: increment vector [2.0], 10 frames, selection [4]: offset = 2.0 * 3 =
        /// 6, so a stored angle of 30 becomes 36.
        /// </summary>
        private void RecalculatePositionAngles(
          IDataObject mfImage,
          int[] selectedFrames,
          uint incrementVectorTag,
          uint angleTag)
        {
            if (mfImage.HasAttribute(angleTag))
            {
                double[] doubleArrayValue = DAIUtil.GetDoubleArrayValue(mfImage, incrementVectorTag);
                int incrementCount = doubleArrayValue != null ? doubleArrayValue.Length : 0;
                int numberOfFrames = this.GetNumberOfFrames(mfImage);
                double angleOffset = 0.0;
                // One increment value for a multi-frame image means a constant step. With several
                // frames selected, it is rewritten as cumulative positions [0, 2, 4, ... 18] for
                // 10 frames. That gives BuildXRayCArmMotionVector a vector whose length equals the
                // frame count, and leaves the angle offset at 0.
                if (incrementCount == 1 && numberOfFrames != 1)
                {
                    if (selectedFrames.Length == 1)
                        angleOffset = doubleArrayValue[0] * (selectedFrames[0] - 1);
                    else
                    {
                        double[] cumulativeIncrements = new double[numberOfFrames];
                        for (int index = 0; index < numberOfFrames; ++index)
                            cumulativeIncrements[index] = doubleArrayValue[0] * index;
                        this.SetDouble(mfImage, incrementVectorTag, cumulativeIncrements);
                    }
                }
                else if (incrementCount > 0)
                {
                    // A per-frame vector must have exactly one entry per frame. For a single
                    // selection, the offset is read directly from that vector's entry for the
                    // selected frame.
                    this.CheckForEntries(numberOfFrames, incrementCount);
                    if (selectedFrames.Length == 1)
                        angleOffset = doubleArrayValue[selectedFrames[0] - 1];
                }
                IDouble attributeValue = (IDouble)DAIUtil.GetAttributeValue(mfImage, angleTag);
                // If the angle attribute exists but has no value, the offset alone becomes the new
                // angle.
                double angle = attributeValue == null ? angleOffset : attributeValue.Value + angleOffset;
                ((IDataObjectWriteAccess)mfImage).SetDouble(angleTag, 13, 5, new double[1]
                {
          angle
                });
            }
        }

        /// <summary>
        /// Rebases a per-frame table vector so that its values are relative to the first selected
        /// frame. Example: vector [0, 5, 10, 15], selection [2, 4] gives [0, 10]. An empty
        /// selection would fail at index 0.
        /// </summary>
        private void BuildXRayTableVector(IDataObject mfImage, uint tag, int[] selectedFrameNumbers)
        {
            if (!mfImage.HasAttribute(tag))
                return;
            IDoubleArray attributeValue = (IDoubleArray)DAIUtil.GetAttributeValue(mfImage, tag);
            int vectorSize = attributeValue == null ? 0 : attributeValue.NrOfElements;
            int numberOfFrames = this.GetNumberOfFrames(mfImage);
            // Throws unless the vector has exactly one entry per frame. NUM_OF_FRAMES must
            // therefore still hold the original count when this runs.
            this.CheckForEntries(numberOfFrames, vectorSize);
            double[] dbLValues = new double[selectedFrameNumbers.Length];
            double firstSelectedIncrement = attributeValue == null ? 0.0 : attributeValue[selectedFrameNumbers[0] - 1];
            dbLValues[0] = 0.0;
            for (int index = 1; index < selectedFrameNumbers.Length; ++index)
                dbLValues[index] = attributeValue == null ? 0.0 : attributeValue[selectedFrameNumbers[index] - 1] - firstSelectedIncrement;
            this.SetDouble(mfImage, tag, dbLValues);
        }

        /// <summary>
        /// Keeps only the entries of the selected frames, in ascending frame order, so the output
        /// length equals the selection length. Nothing is written when the tag is absent.
        /// </summary>
        private void BuildXRayCArmMotionVector(IDataObject mfImage, uint tag, int[] selectedFrameNumbers)
        {
            double[] dbLValues = new double[selectedFrameNumbers.Length];
            if (mfImage.HasAttribute(tag))
            {
                IDoubleArray attributeValue = (IDoubleArray)DAIUtil.GetAttributeValue(mfImage, tag);
                int vectorSize = attributeValue == null ? 0 : attributeValue.NrOfElements;
                int numberOfFrames = this.GetNumberOfFrames(mfImage);
                this.CheckForEntries(numberOfFrames, vectorSize);
                int selectedIndex = 0;
                // Walks frame numbers in ascending order rather than walking the selection. This
                // relies on EnsureFramesInOrder or an ascending selection so that output positions
                // line up with new frame numbers.
                for (int frameNumber = 0; frameNumber <= numberOfFrames; ++frameNumber)
                {
                    if (this.IsSelectedFrame(frameNumber, selectedFrameNumbers))
                        dbLValues[selectedIndex++] = attributeValue[frameNumber - 1];
                }
                this.SetDouble(mfImage, tag, dbLValues);
            }
        }

        /// <summary>
        /// Produces the frame-time vector for the kept frames; the first entry is always 0. If the
        /// image already has a per-frame vector, each later entry sums the original entries from
        /// just after the previous kept frame up to and including this one. Example: vector [0, 10,
        /// 10, 10, 10], selection [1, 3, 5] gives [0, 20, 20].
        /// </summary>
        private void BuildFrameTimeVector(IDataObject mfImage, int[] selectedFrameNumbers, double frameTime)
        {
            double[] frameTimeVector;
            if (mfImage.HasAttribute(1577061U))
            {
                IDoubleArray attributeValue = (IDoubleArray)DAIUtil.GetAttributeValue(mfImage, 1577061U);
                int originalNumberOfFrames = attributeValue == null ? 0 : attributeValue.NrOfElements;
                this.CheckForEntries(this.GetNumberOfFrames(mfImage), originalNumberOfFrames);
                frameTimeVector = new double[selectedFrameNumbers.Length];
                int selectedIndex = 0;
                int selectedFrameNumber = selectedFrameNumbers[0];
                double timeSinceLastSelected = 0.0;
                frameTimeVector[selectedIndex++] = 0.0;
                // Frames before the first selected frame are skipped. Their time is accounted for
                // separately through GetFirstFrameDelay in ConvertCine.
                for (int frameNumber = selectedFrameNumber + 1; frameNumber <= this.GetNumberOfFrames(mfImage); ++frameNumber)
                {
                    if (attributeValue != null)
                        timeSinceLastSelected += attributeValue[frameNumber - 1];
                    if (this.IsSelectedFrame(frameNumber, selectedFrameNumbers))
                    {
                        frameTimeVector[selectedIndex++] = timeSinceLastSelected;
                        timeSinceLastSelected = 0.0;
                    }
                }
            }
            else
            {
                // Without a per-frame vector, a constant frameTime is multiplied by the gap to the
                // previous kept frame. Example: frameTime 33.3, selection [2, 5, 6] gives [0,
                // 99.9, 33.3]. A negative frameTime is the caller's marker for "not available",
                // and NotPresent then throws.
                if (frameTime < 0.0)
                    this.NotPresent("DICOM_FRAME_TIME missing");
                frameTimeVector = new double[selectedFrameNumbers.Length];
                frameTimeVector[0] = 0.0;
                for (int index = 1; index < selectedFrameNumbers.Length; ++index)
                    frameTimeVector[index] = frameTime * (selectedFrameNumbers[index] - selectedFrameNumbers[index - 1]);
            }
            this.SetDouble(mfImage, 1577061U, frameTimeVector);
        }

        /// <summary>
        /// Adjusts the cine timing attributes for the selection. The selection is checked for
        /// strict ascending order first. Both delay attributes are shifted by the time elapsed
        /// before the first kept frame. Depending on the increment pointer, a frame time is either
        /// scaled or converted into a frame-time vector. Finally two count attributes are reset.
        /// </summary>
        private void ConvertCine(IDataObject mfImage, int[] selectedFrameNumbers)
        {
            IDouble frameTime = null;
            ((IDataObjectWriteAccess)mfImage).RemoveTag(1572978U);
            // Throws on an unordered selection before anything that depends on order runs.
            this.EnsureFramesInOrder(selectedFrameNumbers);
            if (mfImage.HasAttribute(1577062U))
            {
                // Both delays are computed from the original timing attributes, so this must
                // happen before the frame time is rescaled or the frame-time vector is rebuilt
                // below.
                double firstFrameDelay = this.GetFirstFrameDelay(mfImage, selectedFrameNumbers);
                IDouble frameDelay = (IDouble)DAIUtil.GetAttributeValue(mfImage, 1577062U);
                double delay = frameDelay == null ? firstFrameDelay : frameDelay.Value + firstFrameDelay;
                ((IDataObjectWriteAccess)mfImage).SetDouble(1577062U, 13, 5, new double[1]
                {
          delay
                });
            }
            if (mfImage.HasAttribute(1577063U))
            {
                double firstFrameDelay = this.GetFirstFrameDelay(mfImage, selectedFrameNumbers);
                IDouble triggerDelay = (IDouble)DAIUtil.GetAttributeValue(mfImage, 1577063U);
                double delay = triggerDelay == null ? firstFrameDelay : triggerDelay.Value + firstFrameDelay;
                ((IDataObjectWriteAccess)mfImage).SetDouble(1577063U, 13, 5, new double[1]
                {
          delay
                });
            }
            uint[] frameIncrementPointer = null;
            // Only the pointer's first element is examined below. A missing pointer attribute is
            // fatal, while a present attribute with no value leaves frameIncrementPointer null,
            // and both timing branches are then skipped.
            if (mfImage.HasAttribute(2621449U))
            {
                IUInt32Array attributeValue = (IUInt32Array)DAIUtil.GetAttributeValue(mfImage, 2621449U);
                if (attributeValue != null)
                {
                    int nrOfElements = attributeValue.NrOfElements;
                    frameIncrementPointer = new uint[nrOfElements];
                    frameIncrementPointer = attributeValue.GetElementsRange(0, nrOfElements - 1);
                }
            }
            else 
                this.NotPresent("DICOM_FRAME_INCREMENT_POINTER missing");

            // The pointer names the frame-time tag, so the spacing between kept frames decides
            // what happens next. With evenly spaced frames, the frame time is multiplied by the
            // spacing; example: 40 with selection [1, 4, 7] gives 120. A spacing of 1 leaves it
            // unchanged.
            if (frameIncrementPointer != null && (int)frameIncrementPointer[0] == 1577059)
            {
                if (mfImage.HasAttribute(1577059U))
                    frameTime = (IDouble)DAIUtil.GetAttributeValue(mfImage, 1577059U);
                else
                    this.NotPresent("DICOM_FRAME_TIME missing");
                int frameDistance = this.GetDistance(selectedFrameNumbers);
                if (frameDistance > 1)
                {
                    if (frameTime == null)
                        this.NotPresent("DICOM_FRAME_TIME missing");
                    double[] dbLValues = new double[1] { frameDistance * frameTime.Value };
                    (mfImage as IDataObjectWriteAccess).SetDouble(1577059U, 13, 5, dbLValues);
                }
                else
                {
                    // Uneven spacing cannot be described by one frame time, so the pointer is
                    // redirected. The next block then builds an explicit vector from the frame
                    // time that was read before the tag was removed.
                    if (frameDistance < 0)
                    {
                        // Remove FRAME_TIME
                        (mfImage as IDataObjectWriteAccess).RemoveTag(1577059U);
                        // Point the frame increment pointer to the frame time vector
                        frameIncrementPointer[0] = 1577061U;
                        (mfImage as IDataObjectWriteAccess).SetUInt32(2621449U, 8, 2, frameIncrementPointer);
                    }
                }

            }

            // Reached either because the image already pointed at a frame-time vector, or because
            // the block above just redirected the pointer. Passing -1 signals that no frame time
            // is available.
            if (frameIncrementPointer != null && (int)frameIncrementPointer[0] == 1577061)
            {
                if (frameTime != null)
                {
                    BuildFrameTimeVector(mfImage, selectedFrameNumbers, frameTime.Value);
                }
                else
                {
                    BuildFrameTimeVector(mfImage, selectedFrameNumbers, -1);
                }
            }

            // Set to 1 only when already present. The second count is set to the number of kept
            // frames.
            if (mfImage.HasAttribute(532802U))
                this.SetLong(mfImage, 532802U, 1);
            if (!mfImage.HasAttribute(532803U))
                return;
            this.SetLong(mfImage, 532803U, selectedFrameNumbers.Length);
        }

        /// <summary>
        /// Handles the two position-angle increment tags in the same way. The base angle is first
        /// adjusted by RecalculatePositionAngles; then the increment vector is dropped for a single
        /// kept frame, or reduced to the kept frames otherwise. Each pair is skipped when its
        /// increment tag is absent.
        /// </summary>
        private void ConvertXRayCArmMotion(IDataObject mfImage, int[] selectedFrameNumbers)
        {
            uint primaryAngleIncrementTag = 1578272U;
            if (mfImage.HasAttribute(primaryAngleIncrementTag))
            {
                this.RecalculatePositionAngles(mfImage, selectedFrameNumbers, primaryAngleIncrementTag, 1578256U);
                if (selectedFrameNumbers.Length == 1)
                    ((IDataObjectWriteAccess)mfImage).RemoveTag(primaryAngleIncrementTag);
                else
                    this.BuildXRayCArmMotionVector(mfImage, primaryAngleIncrementTag, selectedFrameNumbers);
            }
            uint tag = 1578273U;
            if (!mfImage.HasAttribute(tag))
                return;
            this.RecalculatePositionAngles(mfImage, selectedFrameNumbers, tag, 1578257U);
            if (selectedFrameNumbers.Length == 1)
                ((IDataObjectWriteAccess)mfImage).RemoveTag(tag);
            else
                this.BuildXRayCArmMotionVector(mfImage, tag, selectedFrameNumbers);
        }

        /// <summary>
        /// Rebases each of the three table vectors to the first kept frame; absent tags are skipped
        /// inside BuildXRayTableVector.
        /// </summary>
        private void ConvertXRayTable(IDataObject mfImage, int[] selectedFrameNumbers)
        {
            this.BuildXRayTableVector(mfImage, 1577270U, selectedFrameNumbers);
            this.BuildXRayTableVector(mfImage, 1577271U, selectedFrameNumbers);
            this.BuildXRayTableVector(mfImage, 1577269U, selectedFrameNumbers);
        }

        /// <summary>
        /// Turns a one-frame result into a plain single-frame image by removing the cine and
        /// multi-frame modules and a fixed set of per-frame attributes. 1577298U is kept but
        /// emptied, and 1577268U, if present, is set to "STATIC". The selectedFrameNumber parameter
        /// is not read.
        /// </summary>
        private void ConvertXRayMFImageWith1Frame(IDataObject mfImage, int[] selectedFrameNumber)
        {
            this.RemoveModulebyName(mfImage, FrameConverter.CINEMODULE);
            this.RemoveModulebyName(mfImage, FrameConverter.MFIMAGEMODULE);
            this.RemoveAttribute(mfImage, 2621449U);
            this.RemoveAttribute(mfImage, 1578240U);
            this.RemoveAttribute(mfImage, 2646272U);
            this.RemoveAttribute(mfImage, 2625680U);
            this.RemoveAttribute(mfImage, 1610612817U);
            this.RemoveAttribute(mfImage, 1610612757U);
            this.RemoveAttribute(mfImage, 1577299U);
            this.RemoveAttribute(mfImage, 1605969U);
            this.RemoveAttribute(mfImage, 1605968U);
            if (mfImage.HasAttribute(1577298U))
                ((IDataObjectAttributeModify)mfImage).SetAttributeNoValue(1577298U, 5, 9);
            this.RemoveAttribute(mfImage, 1577270U);
            this.RemoveAttribute(mfImage, 1577271U);
            this.RemoveAttribute(mfImage, 1577269U);
            if (!mfImage.HasAttribute(1577268U))
                return;
            ((IDataObjectWriteAccess)mfImage).SetString(1577268U, 15, 3, new string[1] { "STATIC" });
        }

        /// <summary>
        /// Entry point for converting one multi-frame image. SetFrameNumbers must already have
        /// stored a selection for the image's SOP instance UID. Angle conversion runs first, and
        /// NUM_OF_FRAMES is overwritten last, because every helper checks vector lengths against
        /// the original frame count.
        /// </summary>
        public virtual void FrameSelectionConversion(
          IDataObject multiFrameParent,
          bool isXRAYMFImageWith1Frame,
          bool isFrameLevelSelection)
        {
            string stringValue = DAIUtil.GetStringValue(multiFrameParent, ZennetoDictionaries.SOPInstanceUID);
            IList list = (ArrayList)this.sopUID2FrameNumberMapping[stringValue];
            int[] numberList = this.CopyToIntArray(list);
            this.ConvertXRayCArmMotion(multiFrameParent, numberList);
            // The single-frame rewrite is used only when the caller marks the image as one
            // eligible for it and exactly one frame is kept. Otherwise the cine and table
            // conversion runs even for one frame.
            if (numberList.Length == 1 && isXRAYMFImageWith1Frame)
            {
                this.ConvertXRayMFImageWith1Frame(multiFrameParent, numberList);
            }
            else
            {
                this.ConvertCine(multiFrameParent, numberList);
                this.ConvertXRayTable(multiFrameParent, numberList);
                this.SetLong(multiFrameParent, DataSetTags.NUM_OF_FRAMES, numberList.Length);
            }
            this.RemoveModule(multiFrameParent, FrameConverter.framePointerTags);
            // For frame-level selection, ";FRAME_SELECTION" is appended to the existing text of
            // 532753U, for example "ABC" becomes "ABC;FRAME_SELECTION". Nothing is added when the
            // attribute is absent.
            if (multiFrameParent.HasAttribute(532753U) && isFrameLevelSelection)
            {
                string derivationDescription = DAIUtil.GetStringValue(multiFrameParent, 532753U) + ";FRAME_SELECTION";
                ((IDataObjectWriteAccess)multiFrameParent).SetString(532753U, 15, 19, new string[1]
                {
          derivationDescription
                });
            }

            // Outside frame-level selection, the image's entry is dropped here. Later calls to
            // UpdateImageReferences or HasSSFReference therefore no longer treat references to
            // this UID as subject to the selection.
            if (!isFrameLevelSelection)
                this.sopUID2FrameNumberMapping.Remove(stringValue);
        }
        /// <summary>
        /// Returns the common step between consecutive frame numbers, 1 for a single frame, or -1
        /// when steps differ. Examples: [2, 4, 6] gives 2, and [2, 4, 7] gives -1.
        /// </summary>
        private int GetDistance(int[] frmList)
        {
            int distance = 1;
            if (frmList.Length > 1)
            {
                distance = frmList[1] - frmList[0];
                for (int index = 1; index < frmList.Length - 1; ++index)
                {
                    if (frmList[index + 1] - frmList[index] != distance)
                    {
                        distance = -1;
                        break;
                    }
                }
            }
            return distance;
        }

        /// <summary>
        /// Time from the start of the original sequence up to the first kept frame. With a
        /// per-frame vector it is the sum of entries 0 through first-1 inclusive; example: [0, 10,
        /// 10, 10] with first frame 4 gives 30. Otherwise it is frame time times (first - 1);
        /// example: 40 with first frame 4 gives 120. If neither attribute exists, it throws.
        /// </summary>
        private double GetFirstFrameDelay(IDataObject mfImage, int[] selectedFrameNumbers)
        {
            double delay = 0.0;
            int firstFrameIndex = selectedFrameNumbers[0] - 1;
            if (mfImage.HasAttribute(1577061U))
            {
                IDoubleArray attributeValue = (IDoubleArray)DAIUtil.GetAttributeValue(mfImage, 1577061U);
                for (int index2 = 0; index2 <= firstFrameIndex; ++index2)
                    delay += attributeValue[index2];
            }
            else if (mfImage.HasAttribute(1577059U))
            {
                IDouble attributeValue = (IDouble)DAIUtil.GetAttributeValue(mfImage, 1577059U);
                if (attributeValue == null)
                    this.NotPresent("DICOM_FRAME_TIME missing");
                delay += attributeValue.Value * firstFrameIndex;
            }
            else
                this.NotPresent("missing mandatory time attributes");
            return delay;
        }

        /// <summary>
        /// Logs, then always throws NotPresentException. Callers rely on this to skip null checks
        /// after calling it.
        /// </summary>
        private void NotPresent(string message)
        {
            Log.LogNonRecoverableError(LogEvent.frameConverter, message);
            throw new NotPresentException(message);
        }

        /// <summary>
        /// Stores or overwrites the replacement for oldUID, for later use by ReplaceInstanceUIDs.
        /// </summary>
        public virtual void RegisterUIDs(string oldUID, string newUID)
        {
            this.oldUID2newUIDMapping[oldUID] = newUID;
        }

        private void RemoveAttribute(IDataObject dataObject, uint tag)
        {
            ((IDataObjectWriteAccess)dataObject).RemoveTag(tag);
        }

        /// <summary>
        /// Removes each listed tag in turn. Despite the name, no module definition is consulted.
        /// </summary>
        public virtual void RemoveModule(IDataObject mfImage, uint[] tagList)
        {
            for (int index = 0; index < tagList.Length; ++index)
                this.RemoveAttribute(mfImage, tagList[index]);
        }

        /// <summary>
        /// Removes every attribute that the dictionary's definition of the named module lists. If
        /// the dictionary has no such module, nothing happens.
        /// </summary>
        public virtual void RemoveModulebyName(IDataObject mfImage, string modulename)
        {
            IDataModuleDefinition moduleDefinition = ((IDataDictionaryModule)DAIDictionaryUtil.ZENNETODictionary).GetModuleDefinition(modulename);
            if (moduleDefinition == null)
                return;
            IList attributeTypeDefinitions = moduleDefinition.AttributeTypeDefinitions;
            for (int index = 0; index < attributeTypeDefinitions.Count; ++index)
                this.RemoveAttribute(mfImage, ((IDataAttributeTypeDefinition)attributeTypeDefinitions[index]).Tag);
        }

        public virtual void RemoveMask(IDataObject presentationState)
        {
            this.RemoveModule(presentationState, FrameConverter.maskTags);
        }

        /// <summary>
        /// Stores the caller's list object under uid, replacing any earlier selection. Later
        /// changes to that list are therefore visible to this class.
        /// </summary>
        public virtual void SetFrameNumbers(string uid, IList frameNumberList)
        {
            this.sopUID2FrameNumberMapping[uid] = frameNumberList;
        }

        private void SetDouble(IDataObject dataObject, uint tag, double[] doubleValue)
        {
            ((IDataObjectWriteAccess)dataObject).SetDouble(tag, 14, 5, doubleValue);
        }

        private void SetLong(IDataObject dataObject, uint tag, int intValue)
        {
            int[] int32Values = new int[1] { intValue };
            ((IDataObjectWriteAccess)dataObject).SetInt32(tag, 5, 9, int32Values);
        }

        /// <summary>
        /// A frame is selected when it appears anywhere in the selection.
        /// </summary>
        private bool IsSelectedFrame(int frameNumber, int[] selectedFrames)
        {
            return this.GetNewFrameNumber(selectedFrames, frameNumber) >= 0;
        }

        /// <summary>
        /// Returns the 1-based position of the first occurrence of number in numberList, which is
        /// its frame number after selection, or -1 when absent. Example: [3, 5, 8] and 5 gives 2.
        /// </summary>
        private int GetNewFrameNumber(int[] numberList, int number)
        {
            int newFrameNumber = -1;
            for (int index = 0; index < numberList.Length; ++index)
            {
                if (numberList[index] == number)
                {
                    newFrameNumber = index + 1;
                    break;
                }
            }
            return newFrameNumber;
        }

        /// <summary>
        /// Throws when a frame number is not strictly less than the next one, so duplicates also
        /// fail. Pairs where either value is zero or negative are not checked.
        /// </summary>
        private void EnsureFramesInOrder(int[] frameNumbers)
        {
            for (int index = 0; index < frameNumbers.Length - 1; ++index)
            {
                if (frameNumbers[index] >= frameNumbers[index + 1] && frameNumbers[index] > 0 && frameNumbers[index + 1] > 0)
                {
                    Log.LogNonRecoverableError(LogEvent.frameConverter, "Frames Selected are not in order");
                    throw new InConstraintException("Frames Selected are not in order");
                }
            }
        }

        /// <summary>
        /// Throws through NotPresent when the frame count is missing, so a returned value always
        /// comes from the attribute.
        /// </summary>
        private int GetNumberOfFrames(IDataObject mfImage)
        {
            IInt32 attributeValue = (IInt32)DAIUtil.GetAttributeValue(mfImage, DataSetTags.NUM_OF_FRAMES);
            if (attributeValue == null)
                this.NotPresent("DICOM_NUMBER_OF_FRAMES is missing");
            return attributeValue.Value;
        }

        /// <summary>
        /// Throws on any size mismatch, whether the vector is larger or smaller than the frame
        /// count, despite the wording of the message.
        /// </summary>
        private void CheckForEntries(int originalNumberOfFrames, int vectorSize)
        {
            if (vectorSize == originalNumberOfFrames)
                return;
            Log.LogNonRecoverableError(LogEvent.frameConverter, "vector has lesser entries");
            throw new InConstraintException("vector has lesser entries");
        }

        /// <summary>
        /// A null list of referred frames means the presentation state applies to the whole image
        /// and always counts as a match. Otherwise the result is true when at least one selected
        /// frame is referred to. The break leaves only the inner loop.
        /// </summary>
        private bool CompareFrameReferences(int[] psReferredFrames, int[] subSelectedFrames)
        {
            bool hasCommonFrame = false;
            if (psReferredFrames == null)
                return true;
            for (int index1 = 0; index1 < subSelectedFrames.Length; ++index1)
            {
                for (int index2 = 0; index2 < psReferredFrames.Length; ++index2)
                {
                    if (psReferredFrames[index2] == subSelectedFrames[index1])
                    {
                        hasCommonFrame = true;
                        break;
                    }
                }
            }
            return hasCommonFrame;
        }

        /// <summary>
        /// Unboxes each element to int, so non-int entries cause an invalid-cast exception.
        /// </summary>
        private int[] CopyToIntArray(IList numberList)
        {
            int count = numberList.Count;
            int[] numbers = new int[count];
            for (int index = 0; index < count; ++index)
                numbers[index] = (int)numberList[index];
            return numbers;
        }

        /// <summary>
        /// For every registered pair, replaces all ReferencedSopInstanceUID values equal to the old
        /// UID with the new one throughout the presentation state. An IOException is logged and
        /// rethrown. Pairs applied before the failure stay applied.
        /// </summary>
        public virtual void ReplaceInstanceUIDs(IDataObject presentationState)
        {
            IString oldValue = null;
            IString newValue = null;
            Broker broker = Broker.GetBroker("DEFAULT");
            var iterator = this.oldUID2newUIDMapping.Keys.GetEnumerator();
            
            while (iterator.MoveNext())
            {
                string key = (string)iterator.Current;
                oldValue = DataItemsFactoryUtil.CreateIString(key, broker);
                oldValue.Value = key;
                newValue = DataItemsFactoryUtil.CreateIString(this.oldUID2newUIDMapping[key] as string, broker);
                try
                {
                    DICOMCodecUtils.ReplaceAll(presentationState, ZennetoDictionaries.ReferencedSopInstanceUID, oldValue, newValue);
                }
                catch (IOException ex)
                {
                    string message = "Error converting image references " + ex;
                    Log.LogNonRecoverableError(LogEvent.frameConverter, message, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns false without changing anything when the presentation state refers to none of
        /// the selected frames. Otherwise it trims the displayed-area sequence and filters and
        /// renumbers the references inside each listed top-level sequence. A sequence left with no
        /// items is removed entirely instead of being written back empty.
        /// </summary>
        public virtual bool UpdateImageReferences(IDataObject presentationState)
        {
            if (!this.IsValidPS(presentationState))
                return false;
            this.UpdateDisplayedArea(presentationState);
            for (int index = 0; index < FrameConverter.presentationStateTags.Length; ++index)
            {
                IDataObjectArray attributeValue = (IDataObjectArray)DAIUtil.GetAttributeValue(presentationState, FrameConverter.presentationStateTags[index]);
                if (attributeValue != null)
                {
                    IDataObjectArray sequence = this.UpdateSequence(attributeValue);
                    int nrOfElements = sequence.NrOfElements;
                    if (nrOfElements == 0)
                    {
                        this.RemoveAttribute(presentationState, FrameConverter.presentationStateTags[index]);
                    }
                    else
                    {
                        IDataObject[] elementsRange = sequence.GetElementsRange(0, nrOfElements - 1);
                        ((IDataObjectWriteAccess)presentationState).SetDataObject(FrameConverter.presentationStateTags[index], 20, 17, elementsRange);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Drops each sequence item whose image references or volume references become empty. The
        /// volume sequence is tried only when the image sequence did not empty the item. After a
        /// removal, the index and count are stepped back so that the next item, now shifted into
        /// this slot, is not skipped.
        /// </summary>
        private IDataObjectArray UpdateSequence(IDataObjectArray sequence)
        {
            int nrOfElements = sequence.NrOfElements;
            for (int index = 0; index < nrOfElements; ++index)
            {
                IDataObject dataObject = sequence[index];
                bool remove = this.UpdateCurrentSequence(dataObject, ZennetoDictionaries.ReferencedImageSequence);
                if (!remove)
                    remove = this.UpdateCurrentSequence(dataObject, ZennetoDictionaries.ReferencedVolumeSequence);
                if (remove)
                {
                    sequence = DICOMCodecUtils.RemoveFromObjectArray(sequence, dataObject);
                    --index;
                    --nrOfElements;
                }
            }
            return sequence;
        }

        /// <summary>
        /// Returns true only when the tag is present and every reference in it was removed; an
        /// absent tag returns false. When references remain, the filtered list replaces the stored
        /// one.
        /// </summary>
        internal virtual bool UpdateCurrentSequence(IDataObject currentSequence, uint tag)
        {
            bool isEmpty = false;
            IDataObjectArray attributeValue = (IDataObjectArray)DAIUtil.GetAttributeValue(currentSequence, tag);
            if (attributeValue != null)
            {
                IDataObjectArray referencedImages = this.UpdateReferences(attributeValue);
                int nrOfElements = referencedImages.NrOfElements;
                if (nrOfElements != 0)
                {
                    IDataObject[] elementsRange = referencedImages.GetElementsRange(0, nrOfElements - 1);
                    ((IDataObjectWriteAccess)currentSequence).SetDataObject(tag, 20, 17, elementsRange);
                }
                else
                    isEmpty = true;
            }
            return isEmpty;
        }

        /// <summary>
        /// Renumbers referenced frames for items whose SOP instance UID has a selection. Example:
        /// selection [3, 5, 8] and referenced frames [5, 6, 8] become [2, 3]. An item whose
        /// referenced frames all fall outside the selection is removed. With a single-frame
        /// selection, the frame-number attribute is removed instead. Items with no frame-number
        /// attribute are kept, with only 268505090U removed.
        /// </summary>
        private IDataObjectArray UpdateReferences(IDataObjectArray referencedImages)
        {
            int[] referencedFrames = null;
            IList list = new ArrayList();
            int nrOfElements = referencedImages.NrOfElements;
            for (int index1 = 0; index1 < nrOfElements; ++index1)
            {
                IDataObject referencedImage = referencedImages[index1];
                string stringValue = DAIUtil.GetStringValue(referencedImage, ZennetoDictionaries.ReferencedSopInstanceUID);
                if (this.sopUID2FrameNumberMapping.Contains(stringValue))
                {
                    if (referencedImage.HasAttribute(268505090U))
                        this.RemoveAttribute(referencedImage, 268505090U);
                    referencedFrames = DAIUtil.GetInt32ArrayValue(referencedImage, 528736U);
                    if (referencedFrames != null)
                    {
                        IList numberList = (IList)this.sopUID2FrameNumberMapping[stringValue];
                        int[] selectedFrames = this.CopyToIntArray(numberList);
                        for (int index2 = 0; index2 < referencedFrames.Length; ++index2)
                        {
                            int newFrameNumber = this.GetNewFrameNumber(selectedFrames, referencedFrames[index2]);
                            if (newFrameNumber > 0)
                                list.Add(newFrameNumber);
                        }
                        // Removing from referencedImages shifts later items down, so the index and
                        // count are stepped back to visit the next item in the same slot.
                        if (list.Count == 0)
                        {
                            referencedImages = DICOMCodecUtils.RemoveFromObjectArray(referencedImages, referencedImage);
                            --nrOfElements;
                            --index1;
                        }
                        else if (selectedFrames.Length == 1)
                        {
                            this.RemoveAttribute(referencedImage, 528736U);
                        }
                        else
                        {
                            int[] newFrameNumbers = this.CopyToIntArray(list);
                            ((IDataObjectWriteAccess)referencedImage).SetInt32(528736U, 6, 9, newFrameNumbers);
                        }
                        // The list is shared across items, so it is cleared before the next
                        // referenced image is processed.
                        list.Clear();
                    }
                }
            }
            return referencedImages;
        }

        /// <summary>
        /// Requires a non-empty displayed-area sequence and throws otherwise. Only its first item
        /// is kept, and within that item only the first referenced image. That reference's frame
        /// numbers are removed, so the displayed area applies to every frame that remains.
        /// </summary>
        private void UpdateDisplayedArea(IDataObject presentationState)
        {
            IDataObjectArray attributeValue = (IDataObjectArray)DAIUtil.GetAttributeValue(presentationState, 7340122U);
            if (attributeValue == null || attributeValue.NrOfElements == 0)
                this.NotPresent("DISPLAYED_AREA_SELECTION_SEQUENCE is missing");
            int nrOfElements = attributeValue.NrOfElements;
            IDataObject dataObject = attributeValue[0];
            IDataObjectArray referencedImages = (IDataObjectArray)DAIUtil.GetAttributeValue(dataObject, ZennetoDictionaries.ReferencedImageSequence);
            int referencedImageCount = 0;
            if (referencedImages != null)
                referencedImageCount = referencedImages.NrOfElements;
            if (referencedImageCount != 0)
            {
                IDataObject element = referencedImages[0];
                if (element != null)
                {
                    if (element.HasAttribute(528736U))
                        this.RemoveAttribute(element, 528736U);
                    IDataObject[] dataObjectValues = new IDataObject[1] { element };
                    ((IDataObjectWriteAccess)dataObject).SetDataObject(ZennetoDictionaries.ReferencedImageSequence, 20, 17, dataObjectValues);
                }
            }
            IDataObject[] displayedAreaValues = new IDataObject[1] { dataObject };
            ((IDataObjectWriteAccess)presentationState).SetDataObject(7340122U, 20, 17, displayedAreaValues);
        }

        /// <summary>
        /// True when any UID with a registered selection is referenced anywhere in the presentation
        /// state. Entries removed by FrameSelectionConversion no longer count.
        /// </summary>
        public virtual bool HasSSFReference(IDataObject presentationState)
        {
            IDataObject[] allImageReferences = PresentationStateUtilities.GetAllImageReferences(presentationState);
            var iterator = this.sopUID2FrameNumberMapping.Keys.GetEnumerator();
            while (iterator.MoveNext())
            {
                string key = (string)iterator.Current;
                if (PresentationStateUtilities.GetIndex(allImageReferences, ZennetoDictionaries.ReferencedSopInstanceUID, key) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// More than one image reference throws instead of returning false. Otherwise the frames
        /// that the presentation state refers to for its first referenced image are compared with
        /// the selection registered for that image's UID.
        /// </summary>
        private bool IsValidPS(IDataObject presentationState)
        {
            bool isValid = true;
            IDataObject[] allImageReferences = PresentationStateUtilities.GetAllImageReferences(presentationState);
            if (allImageReferences.Length > 1)
            {
                isValid = false;
                string message = "multi-image reference in PS, for SSF scenario is not supported";
                Log.LogNonRecoverableError(LogEvent.frameConverter, message);
                throw new InConstraintException(message);
            }
            string referencedSopInstanceUid = ((IString)DAIUtil.GetAttributeValue(allImageReferences[0], ZennetoDictionaries.ReferencedSopInstanceUID)).Value;
            int[] frameReferences = PresentationStateUtilities.GetFrameReferences(presentationState, referencedSopInstanceUid);
            if (!this.CompareFrameReferences(frameReferences, this.CopyToIntArray((IList)this.sopUID2FrameNumberMapping[referencedSopInstanceUid])))
                isValid = false;
            return isValid;
        }
    }
}

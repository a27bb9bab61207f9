/*
 * Merges several image-specific presentation states, each paired with the image or frame it
 * applies to, into one presentation state. The constructor registers one shared reference for
 * every image or frame, and for every image listed in each state's referenced series sequence. It
 * then groups the items of each state's aspect sequences into value-equal Aspect objects, and each
 * Aspect records the references it applies to. The public join methods write into an existing or a
 * newly created state: a referenced series sequence, one sequence per aspect tag (or output from
 * custom strategies), and joined string attributes. An aspect that covers every known reference is
 * written without its own image list; a narrower one carries the images and frames it applies to.
 */
using Zentevik.EvvaVex.Private.Base;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Collections;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.Collections.Generic;
using Zentevik.EvvaVex.Private.Interfaces.Viewing.DataSelection;
using Zentevik.EvvaVex.Private.Viewing.Display;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Public.Base.Foundation;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataAttribute;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Viewing.Foundation.Utilities.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Zentevik.EvvaVex.Private.Viewing.Process
{
  /// <summary>
  /// Everything is collected once in the constructor and then read by the join methods.
  /// ImageReference and Aspect cache the data objects they write, so references added after an
  /// object has been written do not reach that cached output.
  /// </summary>
  public class PresentationStateJoin
  {
    private const uint SOPClassUIDTag = 0x00080016;
    private const uint SOPInstanceUIDTag = 0x00080018;
    private const uint ReferencedSeriesSq = 0x00081115;
    /// <summary>
    /// Besides naming the referenced image sequence, this tag is the one Aspect leaves out of its
    /// hash and its copy of the original item.
    /// </summary>
    private const uint ReferencedImageSqInheritedDataObject = 0x00081140;
    private const uint ReferencedSOPClassUIDTag = 0x00081150;
    private const uint ReferencedSOPInstanceUIDTag = 0x00081155;
    private const uint ReferencedFrameNumberTag = 0x00081160;
    private const uint SeriesInstanceUIDTag = 0x0020000E;
    private const uint PresentationLutSequenceTag = 0x20500010;
    private const uint PresentationLutShapeTag = 0x20500020;

    /// <summary>
    /// The aspect sequence tags handled by the join; an index into this array is also the index
    /// into perTagAspects.
    /// </summary>
    private static readonly uint[]
      presentationStateTags = PresentationStateUtilities.
        PresentationStateSequenceTags;
    /// <summary>
    /// Parallel to imageFrames: presentationStates[i] is the state that applies to imageFrames[i].
    /// The constructor rejects arrays of different length.
    /// </summary>
    private readonly IDataObject[] presentationStates;
    private readonly IDataObject[] imageFrames;
    private readonly int count;
    /// <summary>
    /// Every distinct image/frame reference seen so far. AddReference returns the stored instance,
    /// so the maps and every aspect share one object per image or frame. The same set is passed to
    /// every Aspect, and its size decides whether an aspect needs its own image list.
    /// </summary>
    private readonly GenericSet<ImageFrameReference> imageReferences;

    /// <summary>
    /// Maps a series instance UID to the references of that series. Each entry becomes one item of
    /// the referenced series sequence.
    /// </summary>
    private readonly IDictionary<string, GenericSet<ImageFrameReference>>
      imageReferencesPerSeriesUid;

    /// <summary>
    /// Maps a SOP instance UID to frame number to reference, with -1 as the key of a whole-image
    /// reference. It is used to resolve the image and frame lists found inside an original aspect.
    /// </summary>
    private readonly
      IDictionary<string, IDictionary<int, ImageFrameReference>>
      imageReferencesPerImageUid;

    /// <summary>
    /// An entry stays null until the first aspect for that tag is collected.
    /// </summary>
    private readonly GenericSet<Aspect>[] perTagAspects;
    /// <summary>
    /// When this returns contexts for a tag, that tag is skipped during collection and written by
    /// its strategies in BuildPS instead.
    /// </summary>
    private readonly IAspectStrategyAccess<ICustomJoin> customAspectJoiner;

    public PresentationStateJoin(IDataObject[] presentationStates,
      IDataObject[] imageFrames)
      : this(presentationStates, imageFrames, null)
    {
    }

    public PresentationStateJoin(IDataObject[] presentationStates,
      IDataObject[] imageFrames,
      IAspectStrategyAccess<ICustomJoin> customJoiner)
    {
      perTagAspects = new GenericSet<Aspect>[presentationStateTags.Length];
      this.presentationStates = presentationStates;
      this.imageFrames = imageFrames;
      // A null array counts as length 0, so two null arrays give an empty join. Differing lengths
      // are logged and then rethrown as ArgumentException.
      int nrOfPS = presentationStates == null ? 0 : presentationStates.Length;
      int nrOfImg = imageFrames == null ? 0 : imageFrames.Length;
      if (nrOfPS != nrOfImg)
      {
        var exceptionToRethrow = new
          ArgumentException("Nr of PresentationStates (" + nrOfPS +
            ") not equal to Nr of ImageFrames (" + nrOfImg + ")");
        Log.LogNonRecoverableError(LogEvent.psJoin,
          exceptionToRethrow.Message, exceptionToRethrow);

        throw exceptionToRethrow;
      }

      count = nrOfPS;
      // The value of count is only a capacity hint; references from the states' own series
      // sequences can make the set larger.
      imageReferences = new GenericSet<ImageFrameReference>(count);
      imageReferencesPerSeriesUid =
        new Dictionary<string, GenericSet<ImageFrameReference>>(StringComparer.
          Ordinal);
      imageReferencesPerImageUid =
        new Dictionary<string, IDictionary<int, ImageFrameReference>>(count,
          StringComparer.Ordinal);
      customAspectJoiner = customJoiner;
      // The order matters. AddSpecificImageAspects walks imageReferences and reads each
      // reference's PS, and both are filled by AddSpecificImageReferences.
      if (count > 0)
      {
        AddSpecificImageReferences();
        AddSpecificImageAspects();
      }
    }

    /// <summary>
    /// Merges the collected states into originalPS in place rather than into a new object.
    /// </summary>
    public virtual void JoinImageSpecificPresentationStates(
      IDataObjectFactory dataObjectFactory, IDataObject originalPS)
    {
      // References must exist before AddOriginalAspects, which maps aspect image lists onto them
      // through imageReferencesPerImageUid. The original's images are added to the shared set
      // without a state, so they raise the total that Aspect.GetAsDataObject compares against.
      List<ImageFrameReference> originalImageReferences =
        AddOriginalImageReferences(originalPS);
      AddOriginalAspects(originalPS, originalImageReferences);
      // BuildPS keeps any referenced series sequence or aspect tag that originalPS already has.
      BuildPS(originalPS, dataObjectFactory);
      // Without a presentation LUT sequence, the LUT shape and the attribute under 536940647u each
      // receive a joined value. A state that lacks the value counts as "IDENTITY".
      if (!originalPS.HasAttribute(PresentationLutSequenceTag))
      {
        JoinMandatoryStringAttribute(originalPS, PresentationLutShapeTag,
          "IDENTITY");
        JoinMandatoryStringAttribute(originalPS, 536940647u, "IDENTITY");
      }
    }

    // The function is added to create Composite Presentation state which 
    // contains Mask Image ImageReference.
    public virtual IDataObject JoinImageSpecificPresentationStates(
      IDataObjectFactory dataObjectFactory)
    {
      // Builds a new state from the collected data only; no original state is involved, so only
      // references and aspects gathered by the constructor are written.
      var compositePS =
        PresentationStateUtilities.CreateEmptyPresentationState(null,
          null, dataObjectFactory);
      var compositeWriteAccess = (IDataObjectWriteAccess) compositePS;
      compositeWriteAccess.SetString(AttributeId.Private_ContentLabel, AttributeRepresentation.String,
        AttributeVr.CS, new[] {"NEW AT JOIN"});
      // Joined across all states, with "L_PRESENTATION" used for any state that lacks the value.
      JoinMandatoryStringAttribute(compositePS, 536940663u,
        "L_PRESENTATION");
      BuildPS(compositePS, dataObjectFactory);
      if (!compositePS.HasAttribute(PresentationLutSequenceTag))
      {
        JoinMandatoryStringAttribute(compositePS, PresentationLutShapeTag,
          "IDENTITY");
        JoinMandatoryStringAttribute(compositePS, 536940647u,
          "IDENTITY");
      }

      // Runs after BuildPS because it reads the referenced series sequence that BuildPS writes.
      AddMaskReferences(dataObjectFactory, compositePS);
      return compositePS;
    }

    /// <summary>
    /// Adds an image reference for each mask image of an enabled mixing setup that the referenced
    /// series does not list yet. It acts only when the model has exactly one referenced series with
    /// an image list; with more series, or with none, nothing is added.
    /// </summary>
    private static void AddMaskReferences(IDataObjectFactory dataObjectFactory,
      IDataObject compositePS)
    {
      var pstateModel =
        DataObjectModelFactory.CreateInstance<PresentationStateModel>(
          compositePS);
      if (pstateModel != null && pstateModel.Mixing != null &&
          pstateModel.Mixing.Enabled &&
          pstateModel.Mixing.ReferencedMaskImages != null &&
          pstateModel.ReferencedSeries != null &&
          pstateModel.ReferencedSeries.Count == 1 &&
          pstateModel.ReferencedSeries[0].ReferencedImages != null)
      {
        ImagesPerSeriesReferenceModel imgPerSeriesRef =
          pstateModel.ReferencedSeries[0];
        var refImageList = imgPerSeriesRef.ReferencedImages;
        // Select is deferred, so each Any below rereads refImageList as it stands. That includes
        // masks added earlier in this loop, so a mask listed twice is added once.
        var referencedSopList = refImageList.Select(x => x.ReferencedSopInstanceUid);
        var mixListImg = pstateModel.Mixing.ReferencedMaskImages;
        var isListModified = false;
        foreach (var img in mixListImg)
        {
          var maskedSop = img.ReferencedSopInstanceUid;
          if (!referencedSopList.Any(x => x == maskedSop))
          {
            var refmask =
              DataObjectModelFactory.CreateInstance<ImageReferenceModel>(
                dataObjectFactory);
            if (refmask != null)
            {
              refmask.ReferencedSopClassUid = img.ReferencedSopClassUid;
              refmask.ReferencedSopInstanceUid = maskedSop;
              // The ROID and frame number are copied only when present; otherwise the new
              // reference leaves them unset.
              if (!string.IsNullOrEmpty(img.ReferencedRoid))
              {
                refmask.ReferencedRoid = img.ReferencedRoid;
              }

              if (img.ReferencedFrameNumber != null)
              {
                refmask.ReferencedFrameNumber = img.ReferencedFrameNumber;
              }

              refImageList.Add(refmask);
              isListModified = true;
            }
          }
        }

        // The list is written back through the model only when at least one reference was added.
        if (isListModified)
        {
          imgPerSeriesRef.ReferencedImages = refImageList;
          pstateModel.ReferencedSeries[0] = imgPerSeriesRef;
        }
      }
    }

    // Added the function to Join DataObject with the string attributes in case 
    // of Multiple Presentation
    private void JoinMandatoryStringAttribute(IDataObject compositePS,
      uint tag, string defaultValue)
    {
      // Produces one value for tag from all collected states. A state without the tag, or with an
      // empty or null first value, counts as defaultValue. The loop stops at the first value that
      // differs from the first state's; that first value is used and the conflict is logged.
      // Example: "A", missing, "A" with default "IDENTITY" stops at the second state ("IDENTITY"
      // differs), logs, and writes "A". With no states, compositePS is left untouched.
      if (presentationStates != null && presentationStates.Length > 0)
      {
        var isValueSame = true;
        string compareValue = null;
        for (var nr = 0; nr < presentationStates.Length && isValueSame != false;
          nr++)
        {
          string[] stringAttribute = null;
          if (presentationStates[nr].HasAttribute(tag))
          {
            var presentationState = (IDataObjectReadAccess) presentationStates[nr];
            stringAttribute = presentationState.GetString(tag);
          }

          if (stringAttribute == null || stringAttribute.Length < 1)
          {
            stringAttribute = new string[1];
          }

          if (stringAttribute[0] == null)
          {
            stringAttribute[0] = defaultValue;
          }

          if (nr == 0)
          {
            compareValue = stringAttribute[0];
          }
          else if (!string.Equals(compareValue, stringAttribute[0]))
          {
            isValueSame = false;
          }
        }

        if (!isValueSame)
        {
          Log.LogInfoAlways(LogEvent.psJoin, "Multiple values for tag " + tag +
            ". Using value " + compareValue + ". ");
        }

        // The joined value is written as one CS element, replacing any value compositePS already
        // had for the tag.
        var compositePresentationState = (IDataObjectWriteAccess) compositePS;
        compositePresentationState.SetString(tag, AttributeRepresentation.String,
          AttributeVr.CS, new[] {compareValue});
      }
    }

    // Added the function to Join DataObject with the referenced series and
    // aspect sequences in case of Multiple Presentation
    private void BuildPS(IDataObject compositePS,
      IDataObjectFactory dataObjectFactory)
    {
      // An existing referenced series sequence is left as it is.
      if (!compositePS.HasAttribute(ReferencedSeriesSq))
      {
        BuildPSreferencesSeriesSequence((IDataObjectWriteAccess) compositePS,
          dataObjectFactory);
      }

      // When a custom strategy supplies contexts for a tag, its strategies run whether or not
      // compositePS already has that tag. Otherwise the collected aspects are written only if the
      // tag is absent and at least one aspect was collected for it.
      for (var nr = 0; nr < presentationStateTags.Length; nr++)
      {
        // Looping to join the presentation state Objects and adding the tags
        // if any after building the presentation state tag
        var psAspectTag = presentationStateTags[nr];
        IEnumerable<object> contexts = null;
        if (customAspectJoiner != null)
        {
          contexts = customAspectJoiner.GetAspectStrategyContexts(psAspectTag);
        }

        if (contexts != null)
        {
          foreach (var context in contexts)
          {
            var customStrategy = customAspectJoiner.GetStrategy(psAspectTag,
              context);
            customStrategy.StoreAspect(compositePS, psAspectTag, context,
              dataObjectFactory);
          }
        }
        else if (!compositePS.HasAttribute(psAspectTag))
        {
          var aspects = perTagAspects[nr];
          if (aspects != null)
          {
            BuildPSAspect(psAspectTag, aspects,
              (IDataObjectWriteAccess) compositePS, dataObjectFactory);
          }
        }
      }

      //Added to assure that there are only unique Iod ids in the
      //overlays.            
      if (compositePS.HasAttribute(536940645u))
      {
        // This runs only when compositePS has the attribute under 536940645u. An IOException from
        // the codec is logged and rethrown wrapped in FailException, so callers never see the
        // IOException directly.
        try
        {
          //In this Object, the AssureUniqueSequencialOverlayIDs function 
          //checks for unique IOD id. In case there are duplicate IOD id
          //in the tag, the duplicate ID are modified.
          var codec =
            new PresentationCodec(compositePS);
          codec.AssureUniqueSequencialOverlayIDs();
        }
        catch (IOException exceptionToRethrow)
        {
          Log.LogNonRecoverableError(LogEvent.psJoin,
            exceptionToRethrow.Message, exceptionToRethrow);
          throw new FailException("join overlays failed", exceptionToRethrow);
        }
      }
    }

    private void BuildPSreferencesSeriesSequence(
      IDataObjectWriteAccess compositePS, IDataObjectFactory dataObjectFactory)
    {
      // Produces one ImagesPerSeriesReference per series UID, in dictionary enumeration order,
      // each holding that series' images as a referenced image sequence.
      var seriesNr = imageReferencesPerSeriesUid.Count;

      // Create the reference options list
      var seriesArray = new IDataObject[seriesNr];
      var idEnum = imageReferencesPerSeriesUid.GetEnumerator();
      var i = 0;
      while (idEnum.MoveNext())
      {
        // Create ImagesPerSeriesReference
        seriesArray[i] =
          CreateSeriesReference(idEnum.Current.Key, dataObjectFactory);
        var refPerSeries = (IDataObjectWriteAccess) seriesArray[i];
        var referencesPerSeries = idEnum.Current.Value;

        // Add the List of ImageReference for all series
        var set = JoinImageFrameReferences(referencesPerSeries);

        // Frame-level references are merged per image first. For example, frames 1 and 3 of image
        // X become one item for X whose frame list holds 1 and 3.
        var enumerator = set.GetEnumerator();
        var dataObjectSet = new IDataObject[set.Count];
        var j = 0;
        while (enumerator.MoveNext())
        {
          var reference = enumerator.Current;
          dataObjectSet[j] = reference.GetAsDataObject(dataObjectFactory);
          j++;
        }

        refPerSeries.SetDataObject(ReferencedImageSqInheritedDataObject,
          AttributeRepresentation.TaggedDataObject, AttributeVr.SQ,
          dataObjectSet);
        i++;
      }

      compositePS.SetDataObject(ReferencedSeriesSq,
        AttributeRepresentation.TaggedDataObject, AttributeVr.SQ, seriesArray);
    }

    /// <summary>
    /// Writes each aspect's data object into the sequence under tag, in the set's enumeration
    /// order, replacing whatever compositePS held there.
    /// </summary>
    private static void BuildPSAspect(uint tag,
      GenericSet<Aspect> aspects,
      IDataObjectWriteAccess compositePS, IDataObjectFactory dataObjectFactory)
    {
      int nr = aspects.Count;
      var descriptions = new IDataObject[nr];
      var j = 0;
      var enumerator = aspects.GetEnumerator();
      while (enumerator.MoveNext())
      {
        var aspect = enumerator.Current;
        descriptions[j] = aspect.GetAsDataObject(dataObjectFactory);
        j++;
      }

      compositePS.SetDataObject(tag, AttributeRepresentation.TaggedDataObject,
        AttributeVr.SQ, descriptions);
    }

    /// <summary>
    /// Collects a reference for every image or frame that originalPS points to. Passing a null
    /// state means ProcessReferencedSeriesSequence adds nothing and no PS is attached. Returns an
    /// empty list when the utility finds no frames.
    /// </summary>
    private List<ImageFrameReference> AddOriginalImageReferences(
      IDataObject originalPS)
    {
      var imageFrames =
        PresentationStateUtilities.FindAllReferencedImageFrames(originalPS);
      var originalReferences = new List<ImageFrameReference>();
      if (imageFrames != null)
      {
        var nr = imageFrames.Count;
        // The set drops duplicates when two frames resolve to the same stored reference.
        var allReferencesSet = new GenericSet<ImageFrameReference>(nr);
        for (var i = 0; i < nr; i++)
        {
          allReferencesSet.AddAll(AddImageFrames(imageFrames[i], null));
        }

        originalReferences.AddRange(allReferencesSet);
      }

      return originalReferences;
    }

    /// <summary>
    /// Pairs each image or frame with the state at the same index. The returned collections are
    /// discarded; what counts is the registration in the shared set and maps.
    /// </summary>
    private void AddSpecificImageReferences()
    {
      for (var i = 0; i < count; i++)
      {
        AddImageFrames(imageFrames[i], presentationStates[i]);
      }
    }

    /// <summary>
    /// Registers the reference for one image or frame, plus one for each image or frame that the
    /// given state lists in its referenced series sequence, and returns them all. Only the first
    /// reference gets presentationState attached.
    /// </summary>
    private ICollection<ImageFrameReference> AddImageFrames(
      IDataObject imageFrame,
      IDataObject presentationState)
    {
      var referencedSeries = new GenericSet<ImageFrameReference>();
      int frameNumber;
      IDataObject image;
      // A frame is identified by its parent image and a frame number read from attribute
      // 536940668u. A plain image uses frame number -1, meaning the whole image.
      if (FrameUtilities.IsFrame(imageFrame))
      {
        frameNumber = (int) DAIUtil.GetUInt32Value(imageFrame,
          536940668u);
        image = FrameUtilities.FindImage(imageFrame);
      }
      else
      {
        image = imageFrame;
        frameNumber = -1;
      }

      var imageUid = DAIUtil.GetStringValue(image, SOPInstanceUIDTag);
      var sopClassUid = DAIUtil.GetStringValue(image, SOPClassUIDTag);
      // The ROID stays empty unless the image is persistent. References built from a state's
      // sequence get null instead, so no ROID is written for them.
      var roid = string.Empty;

      if (image is IPersistentDataObject)
      {
        roid = ((IPersistentDataObject) image).ROID;
      }

      // The series UID is read from the image's parent, so image must implement
      // IHierarchicalDataObject or this cast throws InvalidCastException.
      var series = ((IHierarchicalDataObject) image).Parent;
      var seriesUid = DAIUtil.GetStringValue(series, SeriesInstanceUIDTag);
      referencedSeries.Add(AddReference(presentationState, seriesUid, sopClassUid,
        imageUid, roid, frameNumber));
      referencedSeries.AddAll(ProcessReferencedSeriesSequence(presentationState));
      return referencedSeries;
    }

    private GenericSet<ImageFrameReference> ProcessReferencedSeriesSequence(
      IDataObject presentationState)
    {
      // Processing the ReferencedSeriesSequence in the Presentation State
      // and add the IOD added to the PresentationState.
      var referencedSeries = new GenericSet<ImageFrameReference>();
      if (presentationState != null)
      {
        var pstateModel =
          DataObjectModelFactory.CreateInstance<PresentationStateModel>(
            presentationState);
        var refSeriesList = pstateModel.ReferencedSeries;
        if (refSeriesList != null)
        {
          foreach (var imgPerSeriesRef in refSeriesList)
          {
            if (imgPerSeriesRef.ReferencedImages != null)
            {
              foreach (var imgMod in imgPerSeriesRef.ReferencedImages)
              {
                var referencedFrameNumber = imgMod.ReferencedFrameNumber;
                // A null or empty frame list gives one whole-image reference (-1). Otherwise there
                // is one reference per listed frame; for example, frames {2, 5} give two
                // references.
                if ((referencedFrameNumber == null) ||
                    (referencedFrameNumber.Length == 0))
                {
                  referencedSeries.Add(AddReference(null,
                    imgPerSeriesRef.SeriesInstanceUid,
                    imgMod.ReferencedSopClassUid,
                    imgMod.ReferencedSopInstanceUid, null, -1));
                }
                else
                {
                  foreach (var imgFrameNr in referencedFrameNumber)
                  {
                    referencedSeries.Add(AddReference(null,
                      imgPerSeriesRef.SeriesInstanceUid,
                      imgMod.ReferencedSopClassUid,
                      imgMod.ReferencedSopInstanceUid, null, imgFrameNr));
                  }
                }
              }
            }
          }
        }
      }

      return referencedSeries;
    }

    /// <summary>
    /// Returns the stored reference equal to the requested image or frame, creating and indexing it
    /// on first sight. Equality covers the image, series and SOP class UIDs and the frame number,
    /// but not the ROID, so the ROID from the first registration is kept.
    /// </summary>
    private ImageFrameReference AddReference(IDataObject presentationState,
      string seriesUid, string sopClassUid, string imageUid, string roid,
      int frameNr)
    {
      var requestRef = new ImageFrameReference(seriesUid, sopClassUid, imageUid,
        roid, frameNr);
      if (imageReferences.TryGetContained(requestRef,
        out var existingRef))
      {
        requestRef = existingRef;
      }
      else
      {
        imageReferences.Add(requestRef);

        if (!imageReferencesPerSeriesUid.TryGetValue(seriesUid,
          out var referencesPerSeries))
        {
          referencesPerSeries = new GenericSet<ImageFrameReference>(count);
          imageReferencesPerSeriesUid[seriesUid] = referencesPerSeries;
        }

        referencesPerSeries.Add(requestRef);

        if (!imageReferencesPerImageUid.TryGetValue(imageUid,
          out var referencesPerImage))
        {
          // The capacities are hints only. A whole-image entry usually stays alone under its image
          // UID, while frame entries may collect up to count frames.
          if (frameNr == -1)
          {
            referencesPerImage = new Dictionary<int, ImageFrameReference>(1);
          }
          else
          {
            referencesPerImage =
              new Dictionary<int, ImageFrameReference>(count);
          }

          imageReferencesPerImageUid[imageUid] = referencesPerImage;
        }

        // A -1 key and frame-number keys can both sit under the same image UID when the image is
        // referenced both whole and by frame.
        referencesPerImage[frameNr] = requestRef;
      }

      // A later state for the same image or frame replaces the earlier one, and the PS setter logs
      // this. A null state leaves the current one in place.
      if (presentationState != null)
      {
        requestRef.PS = presentationState;
      }

      return requestRef;
    }

    /// <summary>
    /// For each reference that has a state, each item of each regular aspect sequence in that state
    /// becomes a new Aspect, or is merged into a value-equal one, which then records the reference.
    /// Example: two states holding the same item for images X and Y yield one Aspect referring to
    /// both X and Y.
    /// </summary>
    private void AddSpecificImageAspects()
    {
      var imageRefEnum = imageReferences.GetEnumerator();
      while (imageRefEnum.MoveNext())
      {
        var imageRef = imageRefEnum.Current;
        var presentationState = imageRef.PS;
        if (presentationState != null)
        {
          for (var nr = 0; nr < presentationStateTags.Length; nr++)
          {
            var psAspectTag = presentationStateTags[nr];
            // Tags with custom contexts are skipped here; BuildPS hands them to their strategies.
            var isRegular = customAspectJoiner == null ||
                            customAspectJoiner.GetAspectStrategyContexts(
                              psAspectTag) == null;
            if (isRegular)
            {
              var aspectAttribute = presentationState.GetAttribute(psAspectTag);
              if (aspectAttribute != null)
              {
                var nrAspects = aspectAttribute.NrOfElements;
                if (nrAspects != 0)
                {
                  var aspects = ((IDataObjectReadAccess) presentationState).
                    GetDataObject(psAspectTag);
                  for (var i = 0; i < nrAspects; i++)
                  {
                    var aspect = GetAspect(nr, aspects[i]);
                    aspect.AddImageReference(imageRef);
                  }
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Returns the stored Aspect for this tag that is value-equal to aspectObject, adding a new one
    /// on first sight. For a null item it returns null and creates nothing.
    /// </summary>
    private Aspect GetAspect(int indexInPSTags, IDataObject aspectObject)
    {
      Aspect aspect = null;
      if (aspectObject != null)
      {
        aspect = new Aspect(aspectObject, imageReferences);

        var aspectsForCurrentTag = perTagAspects[indexInPSTags];
        if (aspectsForCurrentTag == null)
        {
          aspectsForCurrentTag = new GenericSet<Aspect>();
          perTagAspects[indexInPSTags] = aspectsForCurrentTag;
        }

        if (aspectsForCurrentTag.TryGetContained(aspect, out var existingAspect))
        {
          aspect = existingAspect;
        }
        else
        {
          aspectsForCurrentTag.Add(aspect);
        }
      }

      return aspect;
    }

    /// <summary>
    /// Registers each aspect item of originalPS by tag and links it to the matching original
    /// references.
    /// </summary>
    private void AddOriginalAspects(IDataObject originalPS,
      IList<ImageFrameReference> originalReferences)
    {
      for (var nr = 0; nr < presentationStateTags.Length; nr++)
      {
        var psAspectTags = presentationStateTags[nr];
        var aspectAttribute = originalPS.GetAttribute(psAspectTags);
        if (aspectAttribute != null)
        {
          var nrAspects = aspectAttribute.NrOfElements;
          if (nrAspects == 0)
          {
            GetAspect(nr, null);
            continue;
          }

          // Items under tag 1073829136u are not collected from the original state; the loop moves
          // on to the next tag.
          if (psAspectTags == 1073829136u)
          {
            GetAspect(nr, null);
            continue;
          }

          var aspects = ((IDataObjectReadAccess) originalPS).
            GetDataObject(psAspectTags);
          for (var i = 0; i < nrAspects; i++)
          {
            var aspect = GetAspect(nr, aspects[i]);
            AddOriginalImageReferencesToAspect(aspect, aspects[i],
              originalReferences);
          }
        }
      }
    }

    /// <summary>
    /// With no reference map, the aspect applies to every original reference. With a map, only
    /// images already known are linked. A null frame set means every known entry of that image,
    /// whole image and frames alike; otherwise only listed frames that have an entry are linked.
    /// Example: map {X: {1, 4}} with entries for frames 1 and 2 of X links only frame 1.
    /// </summary>
    private void AddOriginalImageReferencesToAspect(Aspect aspect,
      IDataObject aspectObject, IList<ImageFrameReference> originalReferences)
    {
      var referencesMap =
        PresentationStateUtilities.BuildPsAspectReferencesMap(aspectObject,
          false);
      if (referencesMap == null)
      {
        var referenceCount = originalReferences.Count;
        for (var i = 0; i < referenceCount; i++)
        {
          aspect.AddImageReference(originalReferences[i]);
        }

        return;
      }

      var enumerator = referencesMap.GetEnumerator();
      while (enumerator.MoveNext())
      {
        var imgUid = enumerator.Current.Key;
        if (imageReferencesPerImageUid.TryGetValue(imgUid, out var framesInSeries))
        {
          var frameNrSet = enumerator.Current.Value;
          if (frameNrSet == null)
          {
            var enumeratorList = framesInSeries.Values.GetEnumerator();
            while (enumeratorList.MoveNext())
            {
              var imgRef = enumeratorList.Current;
              aspect.AddImageReference(imgRef);
            }
          }
          else
          {
            var frameNrEnum = frameNrSet.GetEnumerator();
            while (frameNrEnum.MoveNext())
            {
              var frameNr = frameNrEnum.Current;
              if (framesInSeries.TryGetValue(frameNr, out var imgRef))
              {
                aspect.AddImageReference(imgRef);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Creates an item holding only the series UID as a UI value; the caller adds the image list.
    /// </summary>
    private static IDataObject CreateSeriesReference(string seriesUid,
      IDataObjectFactory dataObjectFactory)
    {
      var imageSetReference =
        dataObjectFactory.CreateDataObject("ImagesPerSeriesReference");
      ((IDataObjectWriteAccess) imageSetReference).SetString(
        SeriesInstanceUIDTag,
        AttributeRepresentation.String, AttributeVr.UI, new[] {seriesUid});
      return imageSetReference;
    }

    /// <summary>
    /// Merges references into one ImageReference per SOP instance UID, taking the series, class and
    /// ROID from the first reference seen for that UID. Each frame number other than -1 is
    /// appended. Example: X frame 3, X frame 1 and Y whole give X with frames 3 and 1, and Y with
    /// no frame list.
    /// </summary>
    private static ICollection<ImageReference> JoinImageFrameReferences(
      IEnumerable<ImageFrameReference> references)
    {
      var joinedImageFrameReferences =
        new Dictionary<string, ImageReference>(StringComparer.Ordinal);
      var enumerator = references.GetEnumerator();
      while (enumerator.MoveNext())
      {
        var reference = enumerator.Current;
        var imageUid = reference.imageUid;
        var existing = joinedImageFrameReferences.TryGetValue(imageUid,
          out var referencesPerImage);
        if (!existing)
        {
          referencesPerImage = new ImageReference(reference.seriesUid,
            reference.sopClassUid, reference.imageUid, reference.roid);
          joinedImageFrameReferences[imageUid] = referencesPerImage;
        }

        if (reference.frameNr != -1)
        {
          referencesPerImage.AddFrameNumber(reference.frameNr);
        }
      }

      return joinedImageFrameReferences.Values;
    }

    /// <summary>
    /// A reference to one image with an optional list of frame numbers, written out as a referenced
    /// image item.
    /// </summary>
    private class ImageReference
    {
      protected internal readonly string imageUid;
      protected internal readonly string roid;
      protected internal readonly string seriesUid;
      protected internal readonly string sopClassUid;
      private readonly List<int> frameNrs;
      /// <summary>
      /// Computed from imageUid alone, so all frames of one image share this base hash.
      /// </summary>
      private readonly int imageHashCode;
      private IDataObject asDataObject;

      public ImageReference(string seriesUid, string sopClassUid,
        string imageUid, string roid)
      {
        this.seriesUid = seriesUid;
        this.sopClassUid = sopClassUid;
        this.imageUid = imageUid;
        this.roid = roid;
        imageHashCode = imageUid.GetHashCode();
        frameNrs = new List<int>();
      }

      /// <summary>
      /// Built on the first call and cached; AddFrameNumber clears the cache when it adds a new
      /// frame. The ROID is written under 268505090 only when it is non-null, and the frame list
      /// only when it is non-empty.
      /// </summary>
      public virtual IDataObject GetAsDataObject(
        IDataObjectFactory factory)
      {
        if (asDataObject == null)
        {
          asDataObject = factory.CreateDataObject("ImageReference");
          var writeAccess = (IDataObjectWriteAccess) asDataObject;
          writeAccess.SetString(ReferencedSOPInstanceUIDTag,
            AttributeRepresentation.String, AttributeVr.UI, new[] {imageUid});
          writeAccess.SetString(ReferencedSOPClassUIDTag,
            AttributeRepresentation.String, AttributeVr.UI, new[] {sopClassUid});
          if (roid != null)
          {
            writeAccess.SetDataROID(268505090, AttributeRepresentation.DataRoid,
              AttributeVr.LT, new[] {roid});
          }

          if (frameNrs.Count > 0)
          {
            writeAccess.SetInt32(ReferencedFrameNumberTag,
              AttributeRepresentation.TaggedLong,
              AttributeVr.IS, frameNrs.ToArray());
          }
        }

        return asDataObject;
      }

      /// <summary>
      /// Duplicate frame numbers are ignored and leave the cached object intact.
      /// </summary>
      public virtual void AddFrameNumber(int frameNr)
      {
        if (!frameNrs.Contains(frameNr))
        {
          frameNrs.Add(frameNr);
          asDataObject = null;
        }
      }

      public override int GetHashCode()
      {
        return imageHashCode;
      }

      /// <summary>
      /// Equality ignores the ROID and the frame list. The hash comparison rejects mismatches
      /// before any strings are compared.
      /// </summary>
      public override bool Equals(object dataObject)
      {
        if (!(dataObject is ImageReference))
        {
          return false;
        }

        if (ReferenceEquals(dataObject, this))
        {
          return true;
        }

        var reference = (ImageReference) dataObject;
        if (reference.imageHashCode != imageHashCode)
        {
          return false;
        }

        return imageUid.Equals(reference.imageUid) &&
               seriesUid.Equals(reference.seriesUid) &&
               sopClassUid.Equals(reference.sopClassUid);
      }
    }

    /// <summary>
    /// One image or frame (frameNr -1 means the whole image), shared through imageReferences,
    /// together with the state that applies to it.
    /// </summary>
    private sealed class ImageFrameReference : ImageReference
    {
      internal readonly int frameNr;
      /// <summary>
      /// This is separate from the base class's private field of the same name. Here frameNr is
      /// added, so frame 3 hashes as the image hash plus 3 and a whole image as the image hash
      /// minus 1. The base field still holds the image-only hash that base Equals compares.
      /// </summary>
      private readonly int imageHashCode;
      private IDataObject presentationState;

      public ImageFrameReference(string seriesUid, string sopClassUid,
        string imageUid, string roid, int frameNr) : base(seriesUid,
        sopClassUid,
        imageUid, roid)
      {
        this.frameNr = frameNr;
        presentationState = null;
        imageHashCode = imageUid.GetHashCode() + frameNr;
        if (frameNr != -1)
        {
          // Calls the base method directly because the override below ignores added frames, so a
          // frame reference lists exactly its own frame.
          base.AddFrameNumber(frameNr);
        }
      }

      public IDataObject PS
      {
        get { return presentationState; }

        set
        {
          if (presentationState != null)
          {
            Log.LogInfoAlways(LogEvent.psJoin,
              "Multiple presentation states for one image/frame");
          }

          presentationState = value;
        }
      }


      /// <summary>
      /// The frame list is fixed at construction; merging frames happens in new ImageReference
      /// objects instead.
      /// </summary>
      public override void AddFrameNumber(int frameNumber)
      {
      }

      public override int GetHashCode()
      {
        return imageHashCode;
      }

      /// <summary>
      /// Requires the same frame number, then base equality of the image, series and SOP class
      /// UIDs.
      /// </summary>
      public override bool Equals(object dataObject)
      {
        var obj = dataObject as ImageFrameReference;
        if (obj == null)
        {
          return false;
        }

        if (frameNr != obj.frameNr)
        {
          return false;
        }

        return base.Equals(dataObject);
      }
    }


    /// <summary>
    /// One aspect sequence item, deduplicated by value across states, together with the image and
    /// frame references it applies to.
    /// </summary>
    private sealed class Aspect
    {
      /// <summary>
      /// Holds only ReferencedImageSqInheritedDataObject. That tag is left out of the copy so
      /// GetAsDataObject can write its own image list.
      /// </summary>
      private static readonly GenericSet<uint> excludeSet;
      /// <summary>
      /// The join's shared set of all references. Its size at write time is compared with the size
      /// of references.
      /// </summary>
      private readonly GenericSet<ImageFrameReference> allImageReferences;
      private readonly IDataObject originalAspect;
      private IDataObject asObject;
      private readonly int aspectHashCode;
      private GenericSet<ImageFrameReference> references;

      public override int GetHashCode()
      {
        return aspectHashCode;
      }

      public Aspect(
        IDataObject dataObject,
        GenericSet<ImageFrameReference>
          allImageReferences)
      {
        this.allImageReferences = allImageReferences;
        originalAspect = dataObject;
        // The hash is computed once here, so later changes to originalAspect do not alter it.
        aspectHashCode = HashObject(originalAspect);
      }

      /// <summary>
      /// The set drops duplicate references, and its capacity is sized to all known references.
      /// </summary>
      public void AddImageReference(ImageFrameReference imgRef)
      {
        if (references == null)
        {
          references = new GenericSet<ImageFrameReference>(allImageReferences.Count);
        }

        references.Add(imgRef);
      }

      /// <summary>
      /// The first call copies the original item without its image sequence and caches the copy. An
      /// image list is written only when the aspect covers fewer references than are known in
      /// total. Example: with 5 known references, an aspect on 2 lists those images, while an
      /// aspect on all 5 gets no list. References added after the first call do not change the
      /// cached object.
      /// </summary>
      public IDataObject GetAsDataObject(
        IDataObjectFactory factory)
      {
        if (asObject == null)
        {
          if (references == null)
          {
            references = new GenericSet<ImageFrameReference>(0);
          }

          asObject =
            DataObjectToolkit.CopyDataObject(originalAspect, factory, null,
              excludeSet);
          if (references.Count < allImageReferences.Count)
          {
            var writeAccess = (IDataObjectWriteAccess) asObject;
            var set = JoinImageFrameReferences(references);
            var enumerator = set.GetEnumerator();
            var dataObjectSet = new IDataObject[set.Count];
            var j = 0;
            while (enumerator.MoveNext())
            {
              var reference = enumerator.Current;
              dataObjectSet[j] = reference.GetAsDataObject(factory);
              j++;
            }

            writeAccess.SetDataObject(ReferencedImageSqInheritedDataObject,
              AttributeRepresentation.TaggedDataObject,
              AttributeVr.SQ, dataObjectSet);
          }
        }

        return asObject;
      }

      /// <summary>
      /// A hash mismatch is a quick rejection; otherwise the comparison by value is delegated to
      /// the utility.
      /// </summary>
      public override bool Equals(object dataObject)
      {
        if (!(dataObject is Aspect))
        {
          return false;
        }

        if (ReferenceEquals(dataObject, this))
        {
          return true;
        }

        var obj = (Aspect) dataObject;
        if (obj.aspectHashCode != aspectHashCode)
        {
          return false;
        }

        return PresentationStateUtilities.EqualsObjectByValue(originalAspect,
          obj.originalAspect);
      }

      /// <summary>
      /// Sums each tag value and its attribute hash, skipping the referenced image sequence, so
      /// items that differ only in their image references can hash equal. Because it is a sum, tag
      /// order does not matter; a null object gives 0.
      /// </summary>
      private int HashObject(IDataObject dataObject)
      {
        if (dataObject == null)
        {
          return 0;
        }

        var result = 0;
        var tagEnum = dataObject.AttributeTags;
        foreach (var tag in tagEnum)
        {
          if (tag != ReferencedImageSqInheritedDataObject)
          {
            result += (int) tag;
            result += HashAttribute(tag, dataObject);
          }
        }

        return result;
      }

      /// <summary>
      /// Picks the typed reader from the representation. A missing attribute, zero elements or an
      /// unlisted representation contributes 0. Nested data objects are hashed recursively through
      /// HashObject.
      /// </summary>
      private int HashAttribute(uint tag, IDataObject dataObject)
      {
        var attribute = dataObject == null ? null : dataObject.GetAttribute(tag);
        if (attribute == null)
        {
          return 0;
        }

        var pmsRepr = attribute.PMSRepresentation;
        var nrOfElements = attribute.NrOfElements;
        if (nrOfElements == 0)
        {
          return 0;
        }

        var read = (IDataObjectReadAccess) dataObject;
        switch (pmsRepr)
        {
          case AttributeRepresentation.Short:
          case AttributeRepresentation.Enumerated:
            return HashShort(tag, nrOfElements, read);

          case AttributeRepresentation.UnsignedShort:
          case AttributeRepresentation.EnumeratedUnsigned:
            return HashUnsignedShort(tag, nrOfElements, read);

          case AttributeRepresentation.Long:
          case AttributeRepresentation.TaggedLong:
            return HashLong(tag, nrOfElements, read);

          case AttributeRepresentation.UnsignedLong:
          case AttributeRepresentation.TaggedUnsignedLong:
            return HashUnsignedLong(tag, nrOfElements, read);

          case AttributeRepresentation.Hyper:
          case AttributeRepresentation.TaggedHyper:
            return HashHyper(tag, nrOfElements, read);

          case AttributeRepresentation.Float:
          case AttributeRepresentation.TaggedFloat:
            return HashFloat(tag, nrOfElements, read);

          case AttributeRepresentation.Double:
          case AttributeRepresentation.TaggedDouble:
            return HashDouble(tag, nrOfElements, read);

          case AttributeRepresentation.String:
          case AttributeRepresentation.TaggedString:
            return HashString(tag, nrOfElements, read);

          case AttributeRepresentation.DataRoid:
          case AttributeRepresentation.TaggedDataRoid:
            return HashDataRoid(tag, nrOfElements, read);

          case AttributeRepresentation.DataObject:
          case AttributeRepresentation.TaggedDataObject:
            return HashDataObject(tag, nrOfElements, read);
        }

        return 0;
      }

      /// <summary>
      /// Each typed helper sums the hashes of the first nr elements, where nr is the attribute's
      /// element count.
      /// </summary>
      private static int HashShort(uint tag, int nr,
        IDataObjectReadAccess read)
      {
        var arr = read.GetInt16(tag);
        var hash = 0;
        for (var i = 0; i < nr; i++)
        {
          hash += arr[i].GetHashCode();
        }

        return hash;
      }

      private static int HashUnsignedShort(uint tag, int nr,
        IDataObjectReadAccess read)
      {
        var arr = read.GetUInt16(tag);
        var hash = 0;
        for (var i = 0; i < nr; i++)
        {
          hash += arr[i].GetHashCode();
        }

        return hash;
      }

      private static int HashLong(uint tag, int nr,
        IDataObjectReadAccess read)
      {
        var arr = read.GetInt32(tag);
        var hash = 0;
        for (var i = 0; i < nr; i++)
        {
          hash += arr[i].GetHashCode();
        }

        return hash;
      }

      private static int HashUnsignedLong(uint tag, int nr,
        IDataObjectReadAccess read)
      {
        var arr = read.GetUInt32(tag);
        var hash = 0;
        for (var i = 0; i < nr; i++)
        {
          hash += arr[i].GetHashCode();
        }

        return hash;
      }

      private static int HashHyper(uint tag, int nr,
        IDataObjectReadAccess read)
      {
        var arr = read.GetInt64(tag);
        var hash = 0;
        for (var i = 0; i < nr; i++)
        {
          hash += arr[i].GetHashCode();
        }

        return hash;
      }

      private static int HashFloat(uint tag, int nr,
        IDataObjectReadAccess read)
      {
        var arr = read.GetSingle(tag);
        var hash = 0;
        for (var i = 0; i < nr; i++)
        {
          hash += arr[i].GetHashCode();
        }

        return hash;
      }

      private static int HashDouble(uint tag, int nr,
        IDataObjectReadAccess read)
      {
        var arr = read.GetDouble(tag);
        var hash = 0;
        for (var i = 0; i < nr; i++)
        {
          hash += arr[i].GetHashCode();
        }

        return hash;
      }

      private static int HashString(uint tag, int nr,
        IDataObjectReadAccess read)
      {
        var arr = read.GetString(tag);
        var hash = 0;
        for (var i = 0; i < nr; i++)
        {
          hash += arr[i].GetHashCode();
        }

        return hash;
      }

      private static int HashDataRoid(uint tag, int nr,
        IDataObjectReadAccess read)
      {
        var arr = read.GetDataROID(tag);
        var hash = 0;
        for (var i = 0; i < nr; i++)
        {
          hash += arr[i].GetHashCode();
        }

        return hash;
      }

      /// <summary>
      /// Not static because it calls HashObject for each nested item; null items add 0.
      /// </summary>
      private int HashDataObject(uint tag, int nr,
        IDataObjectReadAccess read)
      {
        var arr = read.GetDataObject(tag);
        var hash = 0;
        for (var i = 0; i < nr; i++)
        {
          hash += HashObject(arr[i]);
        }

        return hash;
      }

      /// <summary>
      /// Fills excludeSet once, before any Aspect is used.
      /// </summary>
      static Aspect()
      {
        var excludes = new GenericSet<uint>();
        excludes.Add(ReferencedImageSqInheritedDataObject);
        excludeSet = excludes;
      }
    }
  }
}

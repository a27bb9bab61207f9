/*
 * Renders an image or a single frame through an offscreen viewer, optionally with a presentation
 * state and image-information overlay, and returns the captured picture as a new secondary-capture
 * data object. ToProcessedImage drives the work: it builds or reuses the viewer through
 * InitialzeDataSelection, grabs the viewer's pixels, then encodes them through
 * CreateSCImageFromPixmap. The viewer, its data view and the query factories are shared fields
 * that CreateAndInitializeViewers fills and ResetViewers clears. cachedPS lets repeated calls with
 * the same presentation state reuse one viewer. Dispose releases the viewer and accessory.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Windows.Forms;
using Zentevik.EvvaVex.Private.Base;
using Zentevik.EvvaVex.Private.Base.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Interfaces.Viewing;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tool;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.Display.Model;
using Zentevik.EvvaVex.Private.Viewing.Display.Model.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.Display.Tool;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.Pixel;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Public.Interfaces.Viewing;
using Zentevik.EvvaVex.Public.Interfaces.Viewing.DataSelection;
using Zentevik.EvvaVex.Public.Interfaces.Viewing.GuiModels;
using Zentevik.EvvaVex.Public.Viewing.Foundation;
using Zentevik.EvvaVex.Public.Viewing.Foundation.GuiModels;
using Zentevik.EvvaVex.Public.Viewing.Foundation.Utilities.Models;
using IDataObject = Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject.IDataObject;

namespace Zentevik.EvvaVex.Private.Viewing.Process
{
    /// <summary>
    /// This branch deals with ZENNETO.
    /// </summary>
    public class MultiFormatConverter : IDisposable
    {
        #region Member Variables
        /// <summary>
        /// Set once in the constructor; turns on the anonymize annotation action, but only when
        /// image information is also included.
        /// </summary>
        private bool anonymizePatientInformation;
        /// <summary>
        /// Set once in the constructor; decides whether the image-information annotation action is
        /// activated on every newly built accessory.
        /// </summary>
        private bool includeImageInformation;
        /// <summary>
        /// Offscreen viewer whose drawn surface becomes the output image; rebuilt by
        /// CreateAndInitializeViewers and cleared by ResetViewers.
        /// </summary>
        private IViewer zennetoViewer;
        private IPackedDataSelection packedDataSelection;
        /// <summary>
        /// Data view created from packedDataSelection; the viewer is connected to it, and
        /// InitialzeDataSelection narrows it with a query.
        /// </summary>
        private IDataView packedDataView;
        /// <summary>
        /// Both query factories come from packedDataView, so they are only valid for the viewer
        /// built alongside that view.
        /// </summary>
        private IDataQueryExpressionFactory expressionFactory;
        private IDataQueryItemsFactory queryFactory;
        private IGuiModelProvider imageInfoAccessory;
        /// <summary>
        /// Presentation state the current viewer was built from, compared by reference; null means
        /// the viewer was built from an image directly.
        /// </summary>
        private IDataObject cachedPS;
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="inParams">inParams</param>
        public MultiFormatConverter(IDataObject inParams)
        {
            // The two flags are read only here, so they apply to every conversion this instance
            // performs.
            InitImageInformation(inParams);
        }
        #endregion

        #region Processing Methods
        /// <summary>
        /// Dicom profile to optionally create SC_IMAGE using a branch
        /// </summary>
        /// <param name="imageFrame">primary imageFrame</param>
        /// <param name="presentationState">presentation state</param>
        /// <returns> processed image in secondary capture</returns> 
        public IDataObject ToProcessedImage(IDataObject imageFrame, IDataObject presentationState)
        {
            // Input that is null or neither an Image nor a Frame is returned unchanged, with no
            // rendering.
            IDataObject returnImage = imageFrame;
            if (imageFrame != null && (imageFrame.IsKindOfType("Image") || imageFrame.IsKindOfType("Frame")))
            {
                try
                {
                    // Must come first: it sizes and connects the viewer and selects the image to
                    // draw before the viewer is captured.
                    InitialzeDataSelection(imageFrame, presentationState);
                    // renders the pixelmap to SC Image
                    IPixMap pixmap = CreatePixmapFromViewer(zennetoViewer as Control);
                    // Passing a null factory leaves the choice of factory to
                    // DataObjectModelFactory.
                    returnImage = CreateSCImageFromPixmap(pixmap, null);
                }
                catch (Exception)
                {
                    // The failure is logged and then rethrown unchanged, so callers still see the
                    // original exception.
                    Log.LogFailed(LogEvent.multiformatConverter, "Exception while Converting the input Image to SCImage");
                    throw;
                }
            }
            return returnImage;
        }
        #endregion

        #region Private Methods 
        /// <summary>
        /// This is to get the switch statement for anonymize and patientinformation.
        /// </summary>
        /// <param name="dataObject">dataObject</param>
        private void InitImageInformation(IDataObject dataObject)
        {
            // Only a value equal to TRUE, ignoring case, turns anonymizing on; a missing value
            // defaults to FALSE, and any other text also means off.
            anonymizePatientInformation = DAIUtil.GetStringValue(dataObject, 0x30011468u, "FALSE").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
            // Here a missing value defaults to TRUE, so image information is included unless the
            // input holds some value other than TRUE.
            includeImageInformation = DAIUtil.GetStringValue(dataObject, 0x300114E4u, "TRUE").Equals("TRUE", StringComparison.InvariantCultureIgnoreCase);
        }
        /// <summary>
        /// Common Steps to both containg KO and PS
        /// </summary>
        /// <param name="picture"></param>
        /// <param name="ps"></param>
        private void InitialzeDataSelection(IDataObject picture, IDataObject ps)
        {
            // The size is worked out from the picture, not from the presentation state, so the
            // viewer matches the image being converted.
            Size viewerSize = GetViewerSize(picture);
            if (ps != null && picture.IsKindOfType("Frame"))  // use the ps only its related with the current frame.
            {
                // For a frame, the grandparent is treated as the series whose UID is checked
                // against the presentation state.
                IDataObject series = (picture as IHierarchicalDataObject).Parent.Parent;
                string seriesUid = DAIUtil.GetStringValue(series, DataSetTags.SERIES_INSTANCE_UID);
                if (!PresentationStateUtilities.ImageIsReferencedByPresentationState(ps, seriesUid, picture))
                {
                    // A presentation state that does not reference this frame is dropped, so the
                    // frame is drawn as plain image data.
                    ps = null;
                    cachedPS = null;
                }
            }
            if (ps == null)
            {
                // Clearing the cache forces a rebuild the next time a presentation state is
                // supplied.
                cachedPS = null;
                // With no presentation state the picture itself is the viewer's only source data,
                // so no query is needed and the method returns early.
                CreateAndInitializeViewers(picture, viewerSize);
                return;
            }
            else
            {
                // Didn't Use PresentationState Display Modele changing the imge selection in the Within the same PS 
                // will leave the viewer uninitialized and highly time and resource (memory) consuming  
                if (cachedPS != ps)
                {
                    // Only a different presentation state rebuilds the viewer; a repeated one
                    // keeps the existing viewer and only changes the query below.
                    CreateAndInitializeViewers(ps, viewerSize);
                    cachedPS = ps;
                }
            }
            // set the query based upon the selection
            IDataObject image = picture;
            // Frames are located by their parent image's SOP instance UID.
            if (picture.IsKindOfType("Frame"))
                image = (picture as IHierarchicalDataObject).Parent;
            if (queryFactory != null && expressionFactory != null)
            {
                // Selects the single image within the data view that matches the picture's SOP
                // instance UID.
                IDataQueryExpression query = expressionFactory.Equals(DataSetTags.SOP_INSTANCE_UID, image.GetAttributeValue(DataSetTags.SOP_INSTANCE_UID));
                if (picture.IsKindOfType("Frame"))
                {
                    // For frames, the query is narrowed further by this attribute taken from the
                    // frame, so a single frame is drawn.
                    IDataQueryExpression expr = expressionFactory.Equals(0x2001107Cu, picture.GetAttributeValue(0x2001107Cu));
                    query = expressionFactory.And(query, expr);
                }

                IDataQuery dQuery = queryFactory.CreateDataQuery();
                // The query's object type follows the picture, so a Frame query returns frames and
                // an Image query returns images.
                dQuery.ObjectType = picture.Type;
                dQuery.Expression = query;
                (packedDataView as IDataViewQuery).SetDataQuery(dQuery);
            }
            else
                throw new FailException("Cannot create a Query on DataView as the queryFactoryies are null");
        }

        /// <summary>
        /// Create and Initialize Viewers container DV, zenneto,imageInfoAccessory 
        /// </summary>
        /// <param name="selection">selection</param>
        private void CreateAndInitializeViewers(IDataObject selection, Size viewerSize)
        {
            // Any earlier viewer and accessory are disposed first, so only one viewer exists at a
            // time.
            if (zennetoViewer != null)
            {
                ResetViewers();
            }
            // case: update from PS, PS may be different PS, or to images
            // reset the data view will cause the viewer removed all buckets
            packedDataView = null;

            // The selection holds exactly one source object: either the image or frame, or the
            // presentation state.
            packedDataSelection = Broker.CreateInstance("PackedDataSelection", "DEFAULT") as IPackedDataSelection;
            packedDataSelection.SourceData = new IDataObject[] { selection };

            IDataViewFactory factory = packedDataSelection as IDataViewFactory;
            // If the selection does not implement IDataViewFactory, packedDataView stays null.
            if (factory != null)
                packedDataView = factory.CreateDataView(null);

            // The query factories are taken from the newly created view, so they always belong to
            // the current viewer.
            expressionFactory = (packedDataView as IGetDataQueryExpressionFactory).DataQueryExpressionFactory;
            queryFactory = packedDataView as IDataQueryItemsFactory;

            zennetoViewer = (IViewer)Broker.GetBroker("EvvaVex.Public").CreateInstance("ZennetoViewer");
            ViewerControlCodec codec = new ViewerControlCodec((zennetoViewer as IInitialize).ControlModel);
            // Initialize codec
            codec.ViewMode = ViewMode.Software;
            // Software mode with no border keeps the captured picture limited to the drawn image.
            codec.BorderWidth = 0;

            ViewerModel viewerModel = ViewerModel.GetViewerModel(zennetoViewer as IInitialize);
            // An offset of 1 is applied to the viewer model before the data view is connected.
            viewerModel.SetOffset(1);

            (zennetoViewer as IAttachmentContainer).Connect(packedDataView, "DEFAULT", "SUPERIMPOSED");
            // initialize size from image information
            (zennetoViewer as Control).Size = viewerSize;
            // A new accessory is made for every viewer, so the action states below are set again
            // on each rebuild.
            imageInfoAccessory = Zentevik.EvvaVex.Private.Base.Utilities.Brokering.Factory.CreateInstance("ImageInformationAccessory") as IGuiModelProvider;
            (zennetoViewer as IAttachmentContainer).Connect(imageInfoAccessory, "#Role.Accessory", null);
            Zentevik.EvvaVex.Public.Viewing.Foundation.GuiModels.Action imageInfoActionModel = (imageInfoAccessory.GuiModels["action.annotation.imageinformation"] as Zentevik.EvvaVex.Public.Viewing.Foundation.GuiModels.Action);
            Zentevik.EvvaVex.Public.Viewing.Foundation.GuiModels.Action anonymizeActionModel = (imageInfoAccessory.GuiModels["action.annotation.anonymize"] as Zentevik.EvvaVex.Public.Viewing.Foundation.GuiModels.Action);

            if (!includeImageInformation)
            {
                // When image information is off, the anonymize action is left in whatever state
                // the new accessory starts with.
                imageInfoActionModel.Deactivate();
            }
            else
            {
                imageInfoActionModel.Activate();

                // Anonymizing only matters when image information is shown, so it is switched only
                // inside this branch.
                if (anonymizePatientInformation)
                {
                    anonymizeActionModel.Activate();
                }
                else
                {
                    anonymizeActionModel.Deactivate();
                }
            }
        }



        /// <summary>
        /// calculate viewer draw size
        /// </summary>
        /// <param name="image">image</param>
        /// <returns>viewer approximate size</returns>
        private Size GetViewerSize(IDataObject image)
        {
            // For a frame, the dimensions are read from its parent image.
            if (image.IsKindOfType("Frame"))
                image = (image as IHierarchicalDataObject).Parent;
            int width = DAIUtil.GetUInt16Value(image, 0x00280011u);
            int height = DAIUtil.GetUInt16Value(image, 0x00280010u);
            Size size = new Size(width, height);
            Size finalSize = Size.Empty;
            // Height over width; it is used only by the two branches that scale one side to 512.
            double ratio = size.Height / (double)size.Width;

            // first case both hight and width are at least 512
            // keep the original size
            if (size.Width >= 512 && size.Height >= 512)
                finalSize = new Size(size.Width, size.Height);
            // second, one of image dimensions is small than 512
            else if (size.Width < 512 && size.Width < size.Height)
            {
                finalSize.Width = 512;
                finalSize.Height = (int)(ratio * 512);
            }
            else if (size.Height < 512 && size.Height < size.Width)
            {
                finalSize.Height = 512;
                finalSize.Width = (int)(512 / ratio);
            }
            // last, use 512 for both dimensions
            else
            {
                finalSize.Height = 512;
                finalSize.Width = 512;
            }

            return finalSize;
        }
        /// <summary>
        /// Get the rendered image via viewer
        /// </summary>
        /// <param name="viewer">viewer</param>
        /// <returns>pixmpa</returns>
        private IPixMap CreatePixmapFromViewer(Control viewer)
        {
            // A null viewer gives a null pixmap.
            IPixMap pixmap = null;
            if (viewer != null)
            {
                //Create region to be captured from the screen
                Rectangle grabRegion = new Rectangle(0, 0, viewer.Width, viewer.Height);
                // The graphics object supplies the viewer's DPI; both it and the grabber are
                // disposed once the grab ends.
                using (Graphics graphics = viewer.CreateGraphics())
                using (RegionGrabber regionGrabber = new RegionGrabber(viewer))
                    pixmap = regionGrabber.Grab(ImageType.TrueColor, 24, grabRegion, graphics.DpiX, graphics.DpiY, Color.Black);
            }

            return pixmap;
        }

        /// <summary>
        /// Turns a 24-bit true-colour pixmap into a new secondary-capture data object and disposes
        /// the pixmap, so the caller must not use it afterwards.
        /// </summary>
        private IDataObject CreateSCImageFromPixmap(IPixMap pixmap, IDataObjectFactory factory)
        {
            IImageModel imageModel = new Zentevik.EvvaVex.Private.Viewing.Display.Model.ImageModel(pixmap, ImageType.TrueColor);
            ScImageModel scModel = DataObjectModelFactory.CreateInstance<ScImageModel>(factory);
            ImageModelEncoder encoder = new ImageModelEncoder(scModel.DataObject, imageModel);
            // The pixels are encoded into the new object before conversion, so the converter works
            // on an object that already holds pixel data.
            encoder.ToDICOM(false);
            pixmap.Dispose();
            SecondaryCaptureConverter converter = new SecondaryCaptureConverter(scModel.DataObject);
            converter.ToDICOM99SecCaptureImage();

            // set the required attributes which are overwritten
            scModel.BurnedInAnnotation = true;
            // The attributes below are set after conversion and take the current time, so they are
            // not replaced by the converter.
            scModel.ContentTime = DateTime.Now;
            // check for SC Image Storage...
            scModel.SopClassUid = "1.2.840.10008.5.1.4.1.1.7"; 
            // Each call gets a fresh instance UID, so repeated conversions of one image give
            // distinct objects.
            scModel.SopInstanceUid = DicomUIDGenerator.DicomUID;
            scModel.ScImageType = new ScImageType(ImageTypeValue1.DERIVED, ImageTypeValue2.SECONDARY);

            // Pixel spacing is removed from the captured screen image.
            DAIUpdateUtil.RemoveDataAttribute(scModel.DataObject, DataSetTags.PIXEL_SPACING);

            return scModel.DataObject;
        }

        /// <summary>
        /// ResetViewers
        /// </summary>
        private void ResetViewers()
        {
            // The accessory is disposed before the viewer it is attached to.
            IDisposable disposableAction = imageInfoAccessory as IDisposable;
            if (disposableAction != null)
                disposableAction.Dispose();
            imageInfoAccessory = null;

            disposableAction = zennetoViewer as IDisposable;
            if (disposableAction != null)
                disposableAction.Dispose();

            // Clearing every field makes the next CreateAndInitializeViewers build from scratch;
            // cachedPS is left as it is.
            zennetoViewer = null;

            // The selection, view and query factories are only released here, not disposed.
            packedDataSelection = null;
            packedDataView = null;
            queryFactory = null;
            expressionFactory = null;
        }
        #endregion

        #region IDispose
        /// <summary>
        /// Releases the viewers
        /// </summary>
        public void Dispose()
        {
            // Exceptions from disposal are swallowed, so Dispose never throws.
            try
            {
                ResetViewers();
            }
            catch (Exception)
            {
                //Need not log
            }
            // Tells the runtime no finalizer needs to run for this instance.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}

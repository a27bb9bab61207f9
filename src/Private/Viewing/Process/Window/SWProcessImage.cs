/*
 * Serves a fixed set of images, and for multiframe work their frames, one at a time to a puller.
 * Each item handed out is a copy made through the broker, and each image copy gets a generated
 * grid overlay. An Init method must run first: InitSFProcessor sets up sequential image pulls,
 * while InitMFProcessor also collects the frames and resets both cursors. In multiframe mode the
 * calls must alternate (an image, then each of its frames, then the next image), which is checked
 * by comparing parent SOP instance UIDs. Overlay bitmaps are cached in a static table shared by
 * every instance.
 */
using System;
using System.Collections;
using System.Drawing;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Viewing.Foundation.Models;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;

using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec;
using Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Codec.DICOM;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;

using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Base.Utilities.Logging;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;

using Zentevik.EvvaVex.Public.Exceptions;

namespace Zentevik.EvvaVex.Private.Viewing.Process.Window
{
	public class SWProcessImage : IProcessSFImage, IProcessMFImage
	{
		/// <summary>
		/// These cursors into images and frames only move forward, so starting again requires a new
		/// Init call.
		/// </summary>
		private int nextImage = 0;
		private int nextFrame = 0;
		private int nrOfFrames = 0;
		private int nrOfImages = 0;
		IDataObject presentationState = null;
		IDataObject[] images = null;
		IDataObject[] frames = null;
		IDataObject cookie =null;
		/// <summary>
		/// Keyed by the string "Key w,h", so each image size builds its bitmap once. Entries are
		/// never removed, and the same array is handed out on every hit.
		/// </summary>
		static Hashtable overlays = new Hashtable();

		#region SF Interface Implementation

		public virtual IDataObject SFPresentationState
		{
			get { return presentationState; }
		}
		
		public virtual IDataObject GetNextSFImage()
		{
			IDataObject imageOut = null;
			if((images != null) && (nextImage < nrOfImages)) {
				if(LogEvent.fakeExportProcessing.isOn) {
					Log.LogInfo(LogEvent.fakeExportProcessing, "Export external SFImage processing [NEXT: " + nextImage + "]");
				}
				// The cursor advances before the copy, so a null entry is stepped over yet still
				// ends in NotPresentException for this call.
				imageOut = CopyDataObject(images[nextImage++], null, null);
				CreateOverlayData(imageOut);

			}
			// No images, an exhausted cursor or a null copy all end in this exception.
			if(imageOut == null) {
				throw new NotPresentException(" No more Images to be pulled ");
			}
			return imageOut;
		}
		#endregion SF Interface Implementation
		#region MF Interface Implementation
		public virtual IDataObject MFPresentationState
		{
			get { return presentationState; }
		} 

		public virtual IDataObject GetNextMFImage()
		{
			IDataObject imageOut = null;
			string errorStr = null;

			// The image at the cursor is handed out only when the frame at the frame cursor is one
			// of its children, so every frame of the previous image must have been pulled first.
			// The frame cursor is not moved here.
			if((images != null) && (nextImage < nrOfImages)) {
				IDataObject frame = frames[nextFrame];
				if(LogEvent.fakeExportProcessing.isOn) {
					Log.LogInfo(LogEvent.fakeExportProcessing, "Export external MFImage processing [NEXT: " + nextImage + "]");
				}
				imageOut = images[nextImage];
				if(imageOut != null) {
					if(imageOut is IHierarchicalDataObject) {
						// A frame without a parent fails through Error, which throws
						// FailException.
						if(frame != null && ((IHierarchicalDataObject)frame).Parent == null) {
							errorStr = " Frames should have hierarchical  relation with it's parent ";
							Error(errorStr);
						}
						if(frame != null && IsChildOf(frame, imageOut)) {
							imageOut = CopyDataObject(imageOut, null, null);
							CreateOverlayData(imageOut);
							nextImage++;

						} else {
							// Example with image A (two frames) and image B: after A is pulled,
							// pulling an image again finds A's first frame at the cursor, which is
							// not a child of B, so FailException is thrown.
							errorStr = "The frames of the previous Image arenot yet pulled"; 
							Error(errorStr);
						}
					} else {
						errorStr = " MFImage object should be an instance of Hierarchical DO";
						Error(errorStr);
					}
					
				}
			} 
		
			if(imageOut == null) {
				errorStr = "No more Images to be pulled";
				throw new NotPresentException(errorStr);
			}

			return imageOut;
		}

		public virtual IDataObject GetNextFrame()
		{
			IDataObject frameOut = null;
			string errorStr = null;

			if(frames != null && nextFrame < nrOfFrames) {
				if(LogEvent.fakeExportProcessing.isOn) {
					Log.LogInfo(LogEvent.fakeExportProcessing, "Export external frame processing [NEXT: " + nextFrame + "]");
				}
				frameOut = frames[nextFrame];
                // The parent is the image handed out last. Before any image is pulled it is null,
                // so a frame request then ends in NotPresentException.
                IDataObject imageParent = (nextImage > 0) ? images[nextImage-1] : null;
				if(frameOut != null) {
					if(frameOut is IHierarchicalDataObject) {
						// Unlike GetNextMFImage, a parent mismatch here throws NotPresentException
						// instead of failing through Error.
						if(((imageParent != null) && IsChildOf(frameOut, imageParent))) {
							frameOut = CopyDataObject(frameOut, null, null);
							nextFrame++;
						} else {	
							errorStr = "The MFImage of the current frame isnot yet pulled";
							throw new NotPresentException(errorStr);
						}
					} else {
						errorStr = " MFImage object should be an instance of Hierarchical DO";
						Error(errorStr);
					}
				}
			}
			if(frameOut == null) {
				errorStr = "No more frames to be pulled";
				throw new NotPresentException(errorStr);
			}				
		return  frameOut;		
		}

		/// <summary>
		/// Only the image cursor is reset; the cookie is stored but used only to choose a log
		/// message.
		/// </summary>
		public virtual void InitSFProcessor(IDataObject presentationStateIn, IDataObject[] imagesIn, IDataObject contextCookie)
		{
			presentationState = presentationStateIn;
			images = imagesIn;
			if(imagesIn != null) {
				nrOfImages = imagesIn.Length; 
			} else {
				nrOfImages = 0;
			}
			nextImage = 0;
			cookie = contextCookie;

			if(LogEvent.fakeExportProcessing.isOn) {
				if(cookie == null) {
					Log.LogInfo(LogEvent.fakeExportProcessing, "Cookie is not passed by performer");
				} else {
					Log.LogInfo(LogEvent.fakeExportProcessing, "Cookie is passed by performer");
				}
			}
		}

		public virtual void InitMFProcessor(IDataObject presentationStateIn, IDataObject[] imagesIn, IDataObject[] framesIn, IDataObject contextCookie)
		{
			string errorStr = null;
			presentationState = presentationStateIn;
			images = imagesIn;
			if(imagesIn != null) {
				nrOfImages = imagesIn.Length; 
			} else {
				nrOfImages = 0;
			}
			if(framesIn != null) {
				nrOfFrames = framesIn.Length;
			} else {
				nrOfFrames = 0;
			}

			nextImage = 0;
			nextFrame = 0;
			cookie = contextCookie;

			if(LogEvent.fakeExportProcessing.isOn) {
				if(cookie == null) {
					Log.LogInfo(LogEvent.fakeExportProcessing, "Cookie is not passed by performer");
				} else {
					Log.LogInfo(LogEvent.fakeExportProcessing, "Cookie is passed by performer");
				}
			}
			// A given but empty frame array counts as none, so the frames are then collected from
			// the images' children.
			if(nrOfFrames == 0) {
				frames = null;
			} else {
				frames = framesIn;
			}
			if(frames == null  && images != null) {
				// Starts at 16 slots and doubles when full. For 20 frames it grows once to 32,
				// leaving 12 trailing null slots beyond nrOfFrames.
				frames = new IDataObject[16];
				int frameCount = 0;
				for(int imageIndex = 0; imageIndex < nrOfImages; imageIndex++) {
					if(images[imageIndex] is IHierarchicalDataObject) {
						IList childrenList = ((IHierarchicalDataObject)images[imageIndex]).Children;
						// An image whose children are empty is loaded and its children are read
						// again. A non-persistent image fails through Error before its empty list
						// is used.
						if(childrenList == null || childrenList.Count == 0) {
							if(images[imageIndex] is IPersistentDataObject) {
								((IPersistentDataObject)images[imageIndex]).Load();
								childrenList = ((IHierarchicalDataObject)images[imageIndex]).Children;
							} else {
								errorStr = " MFImage object should  be an instance of Persistent DO ";
								Error(errorStr);
							}
						} 
							
						int count = childrenList.Count;
						for(int i = 0; i < count; i++) {
							if(frameCount == frames.Length) {
								IDataObject[] newFrameArray = new IDataObject[frameCount*2];
								Array.Copy(frames, 0, newFrameArray, 0, frames.Length);
								frames = newFrameArray;
							}
							frames[frameCount++] = (IDataObject)childrenList[i] ;
						}										
					} else {
						errorStr = " MFImage object should be an instance of Hierarchical DO";
						Error(errorStr);
					}
				}
				nrOfFrames = frameCount;
			}	
		}		
		#endregion MF Interface Implementation
		//End of interface implementation

		private bool IsChildOf(IDataObject child, IDataObject parent)
		{
			// Both objects must hold SOP instance UIDs. The UID value of the child's parent is
			// compared with the parent's, and a null value on the child side gives false.
			IDataObject childsParent = ((IHierarchicalDataObject) child).Parent;
			IString childsParentUID = (IString) DAIUtil.GetAttributeValue(childsParent, DataSetTags.SOP_INSTANCE_UID);
			IString parentUID = (IString) DAIUtil.GetAttributeValue(parent, DataSetTags.SOP_INSTANCE_UID);
			string childsParentUIDValue = childsParentUID.Value;
			return (childsParentUIDValue != null && childsParentUIDValue.Equals(parentUID.Value)); 
		}

		private void CreateOverlayData(IDataObject imageIn)
		{
			// Any exception while building or setting the overlay is swallowed, so the image is
			// still returned, possibly without an overlay.
			try {
				DICOMCodec imageCodec = new DICOMCodec(imageIn);
				Size imageSize = imageCodec.Size;
				int width = imageSize.Width;
				int height = imageSize.Height;
				OverlayBitMap bitMap = CreateOverlayBitMap(width, height);
				Overlay overlay = new Overlay();
				overlay.Bitmap = bitMap;
				overlay.Graphics = true;

				// The internal MIP overlay attribute value is specified/needs to be expressed in the coordinates 
				// of the UNROTATED source image, wherein (0,0) is defined to be the center of the upper left-hand pixel.
				// This is independent of any potential windowing/zooming operations on the source image
				// (but, IS impacted by any modality specific image flipping that may have occurred)
				overlay.Location = new Point(0, 0);
				// Overlay plane 0 is placed at the origin and sized from the image's own
				// dimensions.
				imageCodec.SetOverlay(overlay, -1, 0 /* plane id zero*/);
			} catch (Exception) {

			}
		}

		private OverlayBitMap CreateOverlayBitMap(int w, int h)
		{
			// Builds a bitmap with one bit per pixel, most significant bit first, with each row
			// padded to whole bytes: bytes = (w+7)/8.
			string key = "Key " + w + "," + h;
			byte[] data = (byte[])overlays[key];
			byte c = 0;
			if(data == null) {
				int bytes = (w+7)/8;
				int len = bytes * h;
				data = new byte[len];
				for(int i=0; i<h; i++) {
					for(int j=0; j<bytes; j++) {
						// Rows 0, 64, 128 and so on are fully set. On other rows, the first pixel
						// of every eighth byte (every 64th column) is set, which draws a 64-pixel
						// grid.
						if (i%64 == 0) {
							c = 0xff;
						} else if (j%8 == 0) {
							c = 0x80;
						} else {
							c = 0x00;
						}
						data[i*bytes + j] = c;   
					}
				}
				// Each row i then sets pixel min(i, w-1) and its mirror w-1-min(i, w-1), drawing
				// two diagonals from the top corners; rows at or below the width stay on the last
				// and first columns. Example with w=10: row 1 sets x=1 (byte 0, mask 0x40) and x=8
				// (byte 1, mask 0x80).
				for(int i=0; i<h; i++) {
					int xblk       = Math.Min(i,w-1);
					int byteOffcet = (i*bytes) + (xblk)/8;
					int bitPos     = (xblk%8);
					int bitMask    = 1 << (7-bitPos);

					data[byteOffcet] |=  (byte) bitMask;

					byteOffcet     = (i*bytes) + (w-xblk-1)/8;
					bitPos         = 7-(w-xblk-1)%8;
					bitMask        = 1 << bitPos;

					data[byteOffcet] |=  (byte) bitMask;				
				} 
				overlays[key] = data;
			}
			OverlayBitMap bm = new OverlayBitMap(data, w, h);
			return bm;
		}

		private void Error(string errorStr)
		{
			// Logs the message as a user-recoverable error and always throws FailException, so
			// code after an Error call is never reached.
			Log.LogUserRecoverableError(LogEvent.fakeExportProcessing, errorStr);
			throw new FailException(errorStr);
		}
		 
		private IDataObject CopyDataObject(IDataObject dataObject, IDataDictionary dataDict, string brokerContext)
		{
			if(dataObject == null)
				return null;

			IDataObject dataObjectReturned = null;
			// A null broker context falls back to DEFAULT and a null dictionary to the ZENNETO
			// dictionary. If the new object rejects the dictionary, the exception is ignored and
			// the object is still initialised from the source.
			if(brokerContext == null) {
				brokerContext = "DEFAULT";
			}
			if(dataDict == null) {
				dataDict = DAIDictionaryUtil.ZENNETODictionary; 
			}
			Broker broker = Broker.GetBroker(brokerContext);
			dataObjectReturned = (IDataObject)broker.CreateInstance("IDataObject");
			try {
				((Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels.ISetDictionary)dataObjectReturned).Dictionary = dataDict;
			} catch( System.Exception ) {}
			dataObjectReturned.InitFrom(dataObject);		
			
			return dataObjectReturned;
		}

	} // End of Class SWProcessImage
} // End of Namespace Zentevik.EvvaVex.Private.Viewing.Process.Window

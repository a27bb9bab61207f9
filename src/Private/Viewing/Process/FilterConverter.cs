#region Using directives

using System;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Config.Setting;

#endregion

namespace Zentevik.EvvaVex.Private.Viewing.Process
{
    /// <summary>
    /// Handles tags 536940651, 536940665 and 536940655 as one set: every To* method acts on all
    /// three, so a tag added here belongs in each of them.
    /// </summary>
    public class FilterConverter : AbstractConverter
    {
        public FilterConverter(IDataObject aZennetoObject, IDataObject aDicomObject)
            : base(aZennetoObject, aDicomObject)
        {
        }

        public FilterConverter(IDataObject aZennetoObject, IDataObject aDicomObject, ITransferSettings theTransferSettings)
            : base(aZennetoObject, aDicomObject, theTransferSettings)
        {
        }

        #region ToDICOM99Image

        public override void ToDICOM99Image()
        {
            // Plain DICOM99 images carry none of the three tags, so they are dropped from the
            // ZENNETO object.
            RemoveFromZENNETO(536940651u);
            RemoveFromZENNETO(536940665u);
            RemoveFromZENNETO(536940655u);
        }

        #endregion ToDICOM99Image

        #region ToDICOM99ExtendedImage

        public override void ToDICOM99ExtendedImage()
        {
            //we need this info for the conversion from dicom99 to dicom2000
            MoveToDicomPrivatePs(536940651u);
            MoveToDicomPrivatePs(536940665u);
            MoveToDicomPrivatePs(536940655u);
        }
        #endregion ToDICOM99ExtendedImage

        #region ToDICOM2000Image
        /// <summary>
        /// With preferred presentation states applied, the tags stay on the image; otherwise they
        /// are removed below.
        /// </summary>
        public override void ToDICOM2000Image()
        {
            //if ApplyPresentationStates is set
            //do not remove mixing stuff from the image
            if (transferSettings.ApplyPreferredPS)
            {
                return;
            }

            //if ApplyPresentationStates  is not set
            //the presentation states are not distributed with the image - remove all this info from the image
            RemoveFromZENNETO(536940651u);
            RemoveFromZENNETO(536940665u);
            RemoveFromZENNETO(536940655u);
        }
        #endregion ToDICOM2000Image


        #region ToDICOM2000PS

        /// <summary>
        /// From ZENNETO image to a DICOM2000 presentation state
        /// </summary>
        public override void ToDICOM2000PS()
        {
            MoveToDicom(536940651u);
            MoveToDicom(536940665u);
            MoveToDicom(536940655u);
        }

        #endregion ToDICOM2000PS

        #region FromDICOM99Image
       
        /// <summary>
        /// From DICOM99 image to PIM image
        /// </summary>
        public override void FromDICOM99Image()
        {
        }
        #endregion FromDICOM99Image

        #region FromDICOM2000Image
       
        /// <summary>
        /// From dicom2000 image to ZENNETO image
        /// </summary>
        public override void FromDICOM2000Image()
        {
            //nothing to do
        }
        #endregion FromDICOM2000Image

        #region FromDICOM2000PS

        /// <summary>
        /// From DICOM2000 presentation state to ZENNETO image
        /// </summary>
        public override void FromDICOM2000PS()
        {
            // Only the DICOM presentation state is read and changed here; the ZENNETO object is
            // left as it is.
            ConvertMixing(dicomObject);
        }

        /// <summary>
        /// Check for subtraction related tags
        /// </summary>
        /// <param name="presentationState">Input data set</param>
        void ConvertMixing(IDataObject presentationState)
        {
            //Read the attribute
            if (presentationState.HasAttribute(536940655u))
            {
                // Read before the loop; this call also removes tag 536940582 from the presentation
                // state, so afterwards the value lives only on the sequence items. It is "NO" when
                // the presentation state has none.
                string psSubActiveValue = GetPSSubtractionActiveValue(presentationState);

                IDataObject[] mixingDataSet = DAIUtil.GetDataObjectArrayValue(presentationState, 536940655u);

                // The top-level value has already been removed at this point, even when there are
                // no items to fill in.
                if (mixingDataSet == null)
                {
                    return;
                }

                //complete the sublist details in the mixing data_set
                for (int i = 0; i < mixingDataSet.Length; i++)
                {
                    // Only LOG and LIN items get the value, and a value an item already has is
                    // never overwritten.
                    if (IsOfKindSubtraction(mixingDataSet[i]))
                    {
                        if (!mixingDataSet[i].HasAttribute(536940582u))
                        {
                            DataItemsFactoryUtil.SetIString((IDataObjectWriteAccess)mixingDataSet[i], 536940582u, psSubActiveValue);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets the ps subtraction active value.
        /// Remove the value from ZENNETO
        /// </summary>
        /// <param name="presentationState">The data object.</param>
        internal string GetPSSubtractionActiveValue(IDataObject presentationState)
        {
            // Calling this twice on the same object yields "NO" the second time, because the first
            // call removes the tag.
            string psSubActiveValue;
            uint tag = 536940582u;
            if (presentationState.HasAttribute(tag))
            {
                psSubActiveValue = DAIUtil.GetStringValue(presentationState, tag);

                //Remove the attribute
                ((IDataObjectWriteAccess)presentationState).RemoveTag(tag);
            }
            else
            {
                psSubActiveValue = "NO";
            }
            return psSubActiveValue;
        }

        /// <summary>
        /// Determines whether the specified mixingObject is of kind subtraction.
        /// </summary>
        /// <param name="mixingObject">The mixing object.</param>
        /// <returns>
        /// <c>true</c> if the specified mixingObject is of kind subtraction; otherwise, <c>false</c>.
        /// </returns>
        internal bool IsOfKindSubtraction(IDataObject mixingObject)
        {
            // The comparison ignores case, so "log" also counts; a missing kind compares unequal
            // to both and gives false.
            string dataKind = DAIUtil.GetStringValue(mixingObject, 536940599u);
            bool isOfKindSubtraction = (String.Compare(dataKind, "LOG", StringComparison.InvariantCultureIgnoreCase) == 0 ||
                                       String.Compare(dataKind, "LIN", StringComparison.InvariantCultureIgnoreCase) == 0);
            return isOfKindSubtraction;
        }
        #endregion FromDICOM2000PS
    }
}

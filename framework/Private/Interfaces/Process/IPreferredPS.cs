using System.Collections;

using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Process
{
	/// <summary>
	/// Picks the preferred presentation states of images.
	/// </summary>
	public interface IPreferredPS
	{
		/// <summary>the presentation states for the images, the preferred first</summary>
		IList GetPreferredPSList(IList images, IList presentationStates, IDataObject inParamsObject);
	}
}

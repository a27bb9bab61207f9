using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.Viewing.DataSelection
{
	/// <summary>
	/// A data selection that holds the objects selected themselves (images, frames, presentation states).
	/// </summary>
	public interface IPackedDataSelection
	{
		IDataObject[] SourceData { set; }
	}
}

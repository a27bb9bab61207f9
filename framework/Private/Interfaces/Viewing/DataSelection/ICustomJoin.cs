using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;

namespace Zentevik.EvvaVex.Private.Interfaces.Viewing.DataSelection
{
	/// <summary>
	/// Joins one aspect of image-specific presentation states its own way.
	/// </summary>
	public interface ICustomJoin
	{
		/// <summary>
		/// Writes the joined aspect of the tag, in the given context, into the composite presentation state.
		/// </summary>
		void StoreAspect(IDataObject compositePresentationState, uint aspectTag, object context, IDataObjectFactory factory);
	}
}

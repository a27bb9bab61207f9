namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject
{
	/// <summary>
	/// A data object whose repository object id can be given before it is stored.
	/// </summary>
	public interface IPersistentDataObjectInit
	{
		/// <summary>the repository object id</summary>
		string ROID { set; }
	}
}

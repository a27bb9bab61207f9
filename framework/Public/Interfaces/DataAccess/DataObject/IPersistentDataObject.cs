namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	/// <summary>
	/// A data object that may be stored in a repository.
	/// </summary>
	public interface IPersistentDataObject : IDataObject
	{
		/// <summary>the repository object id; null while the object is not stored</summary>
		string ROID { get; }

		/// <summary>fetches what the repository has not handed out yet with the object: its children</summary>
		void Load();
	}
}

namespace Zentevik.EvvaVex.Private.Base.Services.Enumerations
{
	/// <summary>
	/// The kinds of repository a connection may be configured for.
	/// </summary>
	public enum RepositoryType
	{
		/// <summary>the configuration names no kind this process knows</summary>
		Unknown,
		/// <summary>a database repository</summary>
		DB
	}
}

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject
{
	/// <summary>
	/// A data object whose type may be changed after it was made.
	/// </summary>
	public interface IPkgDataObject
	{
		string Type { set; }
	}
}

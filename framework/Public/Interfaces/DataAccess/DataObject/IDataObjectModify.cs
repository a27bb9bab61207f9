namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	public interface IDataObjectModify
	{
		/// <summary>adds the attribute under its own tag, replacing one that is there</summary>
		void AddAttribute(IDataAttribute attribute);
	}
}

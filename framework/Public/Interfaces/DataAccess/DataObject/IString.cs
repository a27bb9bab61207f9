namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	/// <summary>
	/// The value of a single-valued string attribute.
	/// </summary>
	public interface IString : IDataAttributeValue
	{
		/// <summary>the first string, null when there is none</summary>
		string Value { get; }
	}
}

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	/// <summary>
	/// The value of an attribute holding 32-bit signed integers.
	/// </summary>
	public interface IInt32Array : IDataAttributeValue
	{
		int get_Element(int index);
	}
}

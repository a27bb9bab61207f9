namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	/// <summary>
	/// Whether an attribute holds one value or many.
	/// </summary>
	public enum ValueMultiplicity
	{
		ValueMultiplicityOne,
		ValueMultiplicityMany
	}
}

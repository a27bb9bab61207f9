namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	/// <summary>
	/// VR index codes of the stored VR information for the element of a string value.
	/// </summary>
	public static class RepeatingElementVM
	{
		/// <summary>a unique identifier: VR UI</summary>
		public const int ONE_N = 21;
	}
}

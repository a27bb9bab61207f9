namespace Zentevik.EvvaVex.Private.Base.Utilities.Config
{
	/// <summary>
	/// The strings settings are written with.
	/// </summary>
	public static class EvvaVexStringConstants
	{
		/// <summary>a switch that is on</summary>
		public const string TRUE = "TRUE";
	}
}

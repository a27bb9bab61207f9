namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants
{
	/// <summary>
	/// How a viewer renders.
	/// </summary>
	public enum ViewMode
	{
		/// <summary>in software, into the control's own pixels</summary>
		Software
	}
}

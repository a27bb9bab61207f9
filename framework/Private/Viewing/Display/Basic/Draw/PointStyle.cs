namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw
{
	/// <summary>
	/// How the end point of a line is drawn (the point annotation usage).
	/// </summary>
	public enum PointStyle
	{
		NONE,
		ARROW
	}
}

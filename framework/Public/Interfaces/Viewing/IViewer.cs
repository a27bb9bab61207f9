namespace Zentevik.EvvaVex.Public.Interfaces.Viewing
{
	/// <summary>
	/// A viewer: a control that shows the objects of the data view connected to it.
	/// </summary>
	public interface IViewer
	{
	}
}

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces
{
	/// <summary>
	/// A display component to which data views and accessories are attached.
	/// </summary>
	public interface IAttachmentContainer
	{
		/// <summary>
		/// Attaches the data view or accessory in the role, shown in the mode (null for the role's own).
		/// </summary>
		void Connect(object attachment, string role, string mode);
	}
}

namespace Zentevik.EvvaVex.Public.Viewing.Foundation.GuiModels
{
	/// <summary>
	/// A GUI action that is switched on and off; whoever offers it acts on its state.
	/// </summary>
	public class Action
	{
		public bool IsActive { get; private set; }

		public void Activate()
		{
			IsActive = true;
		}

		public void Deactivate()
		{
			IsActive = false;
		}
	}
}

namespace Zentevik.EvvaVex.Private.Interfaces.Config.Setting
{
	/// <summary>
	/// The settings of one transfer (export or import): how objects are converted on the way.
	/// </summary>
	public interface ITransferSettings
	{
		/// <summary>true when the preferred presentation state is applied to the images sent</summary>
		bool ApplyPreferredPS { get; }
	}
}

namespace Zentevik.EvvaVex.Private.Interfaces.Config
{
	/// <summary>
	/// A job that takes a data object of input parameters from its host before it is initialized.
	/// </summary>
	public interface IInParamsConfiguration
	{
	}
}

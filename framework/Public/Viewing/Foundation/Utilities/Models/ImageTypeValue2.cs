namespace Zentevik.EvvaVex.Public.Viewing.Foundation.Utilities.Models
{
	/// <summary>
	/// The second value of Image Type: whether the image was made by the examination or after it.
	/// </summary>
	public enum ImageTypeValue2
	{
		SECONDARY
	}
}

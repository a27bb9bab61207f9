namespace Zentevik.EvvaVex.Public.Viewing.Foundation.Utilities.Models
{
	/// <summary>
	/// The first value of Image Type: whether the pixels come straight from the patient's examination.
	/// </summary>
	public enum ImageTypeValue1
	{
		DERIVED
	}
}

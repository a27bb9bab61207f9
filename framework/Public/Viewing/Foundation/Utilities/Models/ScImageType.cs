namespace Zentevik.EvvaVex.Public.Viewing.Foundation.Utilities.Models
{
	/// <summary>
	/// The Image Type of a secondary capture image.
	/// </summary>
	public class ScImageType
	{
		private readonly ImageTypeValue1 value1;
		private readonly ImageTypeValue2 value2;

		public ScImageType(ImageTypeValue1 theValue1, ImageTypeValue2 theValue2)
		{
			value1 = theValue1;
			value2 = theValue2;
		}

		/// <summary>the values of the attribute, in order</summary>
		public string[] Values
		{
			get { return new string[] { value1.ToString(), value2.ToString() }; }
		}
	}
}

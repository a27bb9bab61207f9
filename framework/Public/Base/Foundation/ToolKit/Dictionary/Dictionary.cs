namespace Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.Dictionary
{
	/// <summary>
	/// The dictionaries of the product.
	/// </summary>
	public static class Dictionary
	{
		private static DataDictionary zennetoDictionary;

		/// <summary>
		/// The ZENNETO data dictionary, read once from the DataDictionary.xml shipped in the library.
		/// </summary>
		public static DataDictionary ZENNETODictionary
		{
			get
			{
				if (zennetoDictionary == null)
				{
					using (var xml = typeof(Dictionary).Assembly.GetManifestResourceStream("DataDictionary.xml"))
						zennetoDictionary = new DataDictionary(xml);
				}
				return zennetoDictionary;
			}
		}
	}
}

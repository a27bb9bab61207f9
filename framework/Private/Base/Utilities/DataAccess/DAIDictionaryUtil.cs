using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.Dictionary;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess
{
	public static class DAIDictionaryUtil
	{
		/// <summary>the ZENNETO data dictionary</summary>
		public static IDataDictionary ZENNETODictionary
		{
			get { return Dictionary.ZENNETODictionary; }
		}

		/// <summary>the dictionary of the DICOM objects the image model exports: the ZENNETO dictionary holds their attributes</summary>
		public static IDataDictionary PIIMDICOMDictionary
		{
			get { return Dictionary.ZENNETODictionary; }
		}
	}
}

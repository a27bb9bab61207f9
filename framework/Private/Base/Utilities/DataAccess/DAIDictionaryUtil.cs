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
	}
}

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	/// <summary>
	/// Typed reads; an absent attribute throws NotPresentException.
	/// </summary>
	public interface IDataObjectReadAccess : IDataObject
	{
		string[] GetString(uint tag);

		short[] GetInt16(uint tag);

		ushort[] GetUInt16(uint tag);

		int[] GetInt32(uint tag);

		uint[] GetUInt32(uint tag);

		long[] GetInt64(uint tag);

		float[] GetSingle(uint tag);

		/// <summary>the repository object ids held by a reference attribute</summary>
		string[] GetDataROID(uint tag);

		/// <summary>the items of a sequence: the stored items themselves, not copies</summary>
		IDataObject[] GetDataObject(uint tag);
	}
}

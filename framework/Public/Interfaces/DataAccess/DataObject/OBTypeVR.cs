namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject
{
	/// <summary>
	/// What the bytes of an OB or OW value hold; OT (other) for a value that is not of these VRs.
	/// </summary>
	public enum OBTypeVR
	{
		OT
	}
}

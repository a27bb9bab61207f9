namespace Zentevik.EvvaVex.Private.Viewing.Process
{
	/// <summary>
	/// The messages of transfers.
	/// </summary>
	public static class TransferResource
	{
		/// <summary>the message of an export that skipped objects it failed to process</summary>
		public static string InvalidObjectsSkipped
		{
			// A fixed English literal; every read returns the same text.
			get { return "Objects that could not be processed were skipped; the transfer is incomplete."; }
		}
	}
}

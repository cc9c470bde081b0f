using SelveNor.Settings;

namespace SelveNor
{
	/// <summary>
	/// What the folder sync process is started with: the share, the local folder and the mode chosen in
	/// Configure Sync, and the settings that hold the server address and the API key.
	/// </summary>
	public class CliShareSyncData
	{
		public SharedSettings Settings { get; set; }

		public string FilePath { get; set; }

		public string ShareID { get; set; }

		public string SyncMode { get; set; }
	}
}

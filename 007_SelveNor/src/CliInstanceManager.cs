using System;
using System.Diagnostics;
using System.IO;

namespace SelveNor
{
	/// <summary>
	/// Starts the folder sync process (one pass of SelveNor.RemoteDisk.Sync a run) for the share, folder and
	/// mode chosen in Configure Sync, with the server address and, in SELVENOR_API_KEY, the API key. A call
	/// while the previous run is still going starts nothing, so two runs never overlap.
	/// </summary>
	public class CliInstanceManager
	{
		private const string ApiKeyVariable = "SELVENOR_API_KEY";
		private readonly object syncLock = new object();
		private Process cliProcess;

		public void EnsureCliRunning(CliShareSyncData data)
		{
			if (data == null)
				throw new ArgumentNullException(nameof(data));

			// Nothing to sync until a share and a folder are chosen and the agent is signed in.
			Uri baseUri = data.Settings?.ResolveUri();
			string apiKey = data.Settings?.ResolvedApiKey;
			if (string.IsNullOrEmpty(data.ShareID) || string.IsNullOrEmpty(data.FilePath) || baseUri == null || string.IsNullOrEmpty(apiKey))
				return;

			lock (syncLock)
			{
				if (cliProcess != null)
				{
					if (!cliProcess.HasExited)
						return;
					Utils.TraceInformation(Utils.FormatInvariant($"Sync process ended with exit code {cliProcess.ExitCode}"));
					cliProcess.Dispose();
					cliProcess = null;
				}

				string cliPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Properties.Settings.Default.CliPath);
				string arguments = Utils.FormatInvariant($"\"{cliPath}\" {baseUri.AbsoluteUri} {data.ShareID} \"{data.FilePath}\" {data.SyncMode}").TrimEnd();
				var startInfo = new ProcessStartInfo(Properties.Settings.Default.CliCommand, arguments)
				{
					UseShellExecute = false,
					CreateNoWindow = true,
				};
				startInfo.EnvironmentVariables[ApiKeyVariable] = apiKey;

				Utils.TraceInformation("Starting sync process: " + startInfo.FileName + " " + arguments);
				cliProcess = Process.Start(startInfo);
			}
		}
	}
}

/*
 * Builds the command line for an external metadata tool from the settings mask, starts that tool
 * with redirected streams and no window, and cleans up after it. StartProcess calls
 * CreateArguments, which puts in the quoted input and output paths and, when the mask asks for a
 * log file, creates one and records its path. Dispose releases the process and deletes that log
 * file, while the finalizer only deletes the file. HasFinished counts a processor in the Error,
 * Finished or Canceled state as done.
 */
namespace SelveNor {
	using System.Diagnostics;
	using System.Globalization;
	using System.IO;
	using System;
	using SelveNor.Windows;
	using SelveNor.Localization;

	public static class MetadataExtensions {
		/// <summary>
		/// Any state other than Error, Finished or Canceled counts as still running; a null
		/// processor throws.
		/// </summary>
		public static bool HasFinished(this IFileItemMetadataProcessor processor) {
			if (processor == null) {
				throw new ArgumentNullException("processor");
			}
			return (
				processor.State == ProcessingState.Error ||
				processor.State == ProcessingState.Finished ||
				processor.State == ProcessingState.Canceled
			);
		}
	}
	internal class FileItemMetadataProcessorSettingsWorker : IDisposable {
		private readonly FileItemMetadataProcessorSettings _settings;
		private Process process;
		public string CurrentLogFilePath { get; set; }

		public FileItemMetadataProcessorSettings Settings {
			get {
				return _settings;
			}
		}
		

		public FileItemMetadataProcessorSettingsWorker(FileItemMetadataProcessorSettings settings) {
			_settings = settings;
		}

		public string CreateArguments(string inputFilePath, string outputFilePath) {
			// Every occurrence is replaced, so the mask -i %INPUT% -o %OUTPUT% with input C:\a.doc
			// and output C:\b.doc gives -i "C:\a.doc" -o "C:\b.doc".
			var str = _settings.ExecutableParametersMask.Replace("%INPUT%", ToArgument(inputFilePath)).Replace("%OUTPUT%", ToArgument(outputFilePath));
			// Cleared first so a path from an earlier call is not left set; null tells Dispose
			// there is no log file to delete.
			CurrentLogFilePath = null;
			if (_settings.OutputFileHandler != null && str.Contains("%LOGFILE%")) {
				var tf = _settings.OutputFileHandler.GetFile(_settings.OutputLogFileName);
				// The file is created so it exists before the tool runs, and its handle is closed
				// at once; only the full path is kept.
				using (tf.CreateFile()) {
					CurrentLogFilePath = tf.File.FullName;
				}
				str = str.Replace("%LOGFILE%", ToArgument(CurrentLogFilePath));
			}

			return str;
		}
		private static string ToArgument(string filePath) {
			return "\"" + filePath + "\"";
		}
		/// <summary>
		/// Called from the finalizer with isDisposing false, so only the log file is removed then.
		/// A failed delete is ignored and leaves the path set.
		/// </summary>
		protected virtual void Dispose(bool isDisposing) {
			if (isDisposing) {
				if (process != null) {
					process.Dispose();
					process = null;
				}
			}
			if (!string.IsNullOrEmpty(CurrentLogFilePath)) {
				try {
					System.IO.File.Delete(CurrentLogFilePath);
					CurrentLogFilePath = null;
				} catch { }
			}
		}
		public void Dispose() {
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		~FileItemMetadataProcessorSettingsWorker() {
			this.Dispose(false);
		}

		public Process Process {
			get {
				return process;
			}
		}
		private static readonly ILocalization resourceLocalization = LocalizationFactory.Instance.GetLocalization(typeof(SelveNor.Properties.Resources));

		public Process StartProcess(string sourceFilePath, string targetPath) {
			// A worker runs one process, so a second call throws.
			if (process != null) {
				throw new InvalidOperationException("Process already started");
			}

			ProcessStartInfo psi = new ProcessStartInfo {
				RedirectStandardError = true,
				RedirectStandardOutput = true,
				RedirectStandardInput = true,
				UseShellExecute = false,
				FileName = _settings.ExecutablePath,
				Arguments = CreateArguments(sourceFilePath, targetPath),
				CreateNoWindow = true
			};
			Utils.TraceInformation(string.Format(CultureInfo.InvariantCulture, "Running metadata scrubber:\r\n\"{0}\" {1}", psi.FileName, psi.Arguments));

			try {
				process = Process.Start(psi);
			} catch (Exception x) {
				// When the start fails, the exception text gets a hint if the executable file is
				// missing. Errors from that check are ignored, and the original exception is kept
				// as the inner one.
				string more = "";
				try {
					if (!System.IO.File.Exists(psi.FileName)) {
						more = resourceLocalization.GetString("CannotStartMetadataCleanupExeNotFound");
					}
				} catch { }
				throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, resourceLocalization.GetString("CannotStartMetadataCleanup"), psi.FileName, psi.Arguments, x.Message, more), x);
			}

			return process;
		}
	}
}

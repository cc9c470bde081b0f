using SelveNor.Fta;
using SelveNor.HttpHelpers;
using SelveNor.Settings;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Runtime.Versioning;

namespace SelveNor.Services
{
	/// <summary>
	/// Sets up the log listeners and the per-request trace files. WebResponseFolder is set by
	/// StartTracing; while it is empty, trace files are not created.
	/// </summary>
	public class DefaultTracingModule : ITracingModule, IHttpTracer
	{
		#region IHttpTracer

		/// <summary>
		/// Returns null when no response folder is set. The file is overwritten on each write, not
		/// appended to.
		/// </summary>
		public ITraceFile GetWriteTraceFile(string filePrefix, string fileSuffix) {
			var fullFilePath = this.GetWriteTraceFilePath(filePrefix, fileSuffix);
			if (!string.IsNullOrWhiteSpace(fullFilePath)) {
				return new TraceFile(fullFilePath, false);
			}
			return null;
		}

		/// <summary>Threadsafe web request tracker using a TextWriter to a thread-safe generated StreamWriter</summary>
		private class RequestTracer : IRequestTracer {

			private readonly TextWriter _writer;
			private readonly IHttpRequestService _rq;
			private readonly string _filePath;
			// request data is buffered to see headers first and discard a request that returns 304
			private bool _headerWritten;

			public ITraceFile TraceFile {
				get {
					// The header is forced out before the file is shared, so later content follows
					// the URI and header lines.
					this.FlushRequestHeader();
					// Shares the writer that is already open, so appends go through it instead of
					// reopening the file.
					return this._filePath == null ? null : new TraceFile(this._filePath, true) { Writer = this._writer };
				}
			}

			public RequestTracer(string fileName, IHttpRequestService request) {
				_rq = request;
				if (!string.IsNullOrEmpty(fileName)) {
					this._filePath = fileName;
					// Creates or truncates the file. AutoFlush keeps it current if the process
					// ends abruptly. If setting AutoFlush throws, the stream is disposed so the
					// file isn't left open.
					StreamWriter sw = new StreamWriter(fileName);
					try {
						sw.AutoFlush = true;
					} catch {
						sw.Dispose();
						throw;
					}
					_writer = sw;
				}
			}

			/// <summary>
			/// Runs at most once. It uses the method and content headers as they are at that
			/// moment, and it marks the header as written even when there is no file.
			/// </summary>
			private void FlushRequestHeader() {
				if (!this._headerWritten) {
					if (this._writer != null) {
						this._writer.WriteLine(
							string.Format(CultureInfo.CurrentCulture, "Method: {0}\r\nContent-type:{1}\r\nContent-Length:{2}",
								_rq.Method, _rq.ContentType, _rq.ContentLength)
						);
					}
					this._headerWritten = true;
				}
			}

			public void Dispose() {
				// Ensures the header is written even when TraceFile was never read.
				this.FlushRequestHeader();
				if (_writer != null) {
					_writer.Close();
				}
			}

			public TextWriter GetWriter(TextWriter copyTo) {
				if (this._writer != null) {
					// Output always goes to copyTo, and also to the trace file when one is open.
					return new ChainStreamWriter(copyTo, this._writer);
				} else {
					return new ChainStreamWriter(copyTo);
				}
			}

			public void WriteLine(string line) {
				if (this._writer != null) {
					this._writer.WriteLine(line);
				}
			}
		}

		/// <summary>a generic trace for a server request</summary>
		private class TraceFile : ITraceFile {

			
			private readonly string writePath;
			private readonly bool _appendMode;

			internal TextWriter Writer { get; set; }

			public TraceFile(string writePath, bool appendMode) {
				this.writePath = writePath;
				this._appendMode = appendMode;
			}

			public void WriteTraceContent(string fullContent) {
				string messsageContent = fullContent ?? "";
				// Append mode writes a line through the shared writer if there is one, and appends
				// to the file otherwise. Otherwise the whole file is replaced, with no trailing
				// newline.
				if (this._appendMode) {
					if (this.Writer != null) {
						this.Writer.WriteLine(messsageContent);
					} else {
						File.AppendAllText(writePath, messsageContent + Environment.NewLine);
					}
				} else {
					File.WriteAllText(writePath, messsageContent);
				}
			}

			public void WriteErrorInfo(string errorInfo) {
				// Writes to a sibling name built by plain concatenation, e.g. x.htm becomes
				// x.htmerror.txt.
				File.WriteAllText(this.writePath + "error.txt", errorInfo ?? "");
			}
		}

		#endregion

		/// <summary>
		/// Makes up to four attempts, tagged request, request1, request2 and request3, so a
		/// read-only location doesn't stop tracing at once. The fourth failure propagates.
		/// </summary>
		public IRequestTracer GetRequestTracer(IHttpRequestService request) {
			if (request == null)
				throw new ArgumentNullException(nameof(request));

			// allow retry in case we are dealing with a read-only filesystem
			for (int i = 0;; ++i) {
				try {
					string tag = "request";
					if (i > 0) tag += i.ToString("0", CultureInfo.InvariantCulture);

					string fullFilePath = this.GetWriteTraceFilePath(null, tag);
					if (!string.IsNullOrEmpty(fullFilePath)) {
						var rt = new RequestTracer(fullFilePath, request);
						try {
							rt.WriteLine(request.RequestUri.ToString());
							return rt;
						} catch {
							// Closes the file before retrying if writing the URI fails.
							rt.Dispose();
							throw;
						}
					} else {
						// Without a response folder, the tracer writes nothing to disk but
						// GetWriter still works.
						return new RequestTracer(null, request);
					}
				} catch when (i < 3) {
					// try again with another file name
				}
			}
		}

		/// <summary>
		/// The name is an optional prefix_, then year, month, day, hour, minute, second and
		/// four-digit milliseconds (7 becomes 0007) joined by underscores, then an optional _suffix
		/// and .htm. Returns null when no folder is set.
		/// </summary>
		private string GetWriteTraceFilePath(string filePrefix, string fileSuffix) {
			var folder = this.WebResponseFolder;
			if (!string.IsNullOrEmpty(folder)) {
				if (!Directory.Exists(folder))
					Directory.CreateDirectory(folder);

				var currentTime = DateTime.Now;
				var filePrefix2 = (filePrefix ?? "");
				if (filePrefix2.Length > 0)
					filePrefix2 += '_';
				var fileSuffix2 = (fileSuffix ?? "");
				if (fileSuffix2.Length > 0)
					fileSuffix2 = "_" + fileSuffix2;

				var filePath = Path.Combine(folder, string.Format(
					CultureInfo.InvariantCulture,
					"{0}{1:00}_{2:00}_{3:00}_{4:00}_{5:00}_{6:00}_{7:0000}{8}",
					filePrefix2,
					currentTime.Year,
					currentTime.Month,
					currentTime.Day,
					currentTime.Hour,
					currentTime.Minute,
					currentTime.Second,
					currentTime.Millisecond,
					fileSuffix2)
				);

				// loop a little, to prevent oveeriding
				string fullFilePath = null;
				for (int i = 0; ; ++i) {
					// The first candidate has no counter. Later ones add _2 up to _101, and at
					// _101 the name is used even if that file exists.
					var testNewFullFilePath = filePath + (i <= 0 ? "" : "_" + (i + 1).ToString("0", CultureInfo.InvariantCulture)) + ".htm";
					if (i < 100 && File.Exists(testNewFullFilePath)) {
						// already existing, try again
						continue;
					} else {
						// good enough either way
						fullFilePath = testNewFullFilePath;
						break;
					}
				}
				return fullFilePath;
			} else {
				return null;
			}
		}

		public string WebResponseFolder { get; private set; }
		public string CoreTraceFolder { get; private set; }

		/// <summary>
		/// True only when the URI test passes and NativeMethods.PathIsNetworkPath returns false. A
		/// relative path throws, because new Uri needs an absolute one.
		/// </summary>
		private static bool EnsurePathIsNotUnc(string folderPath) {

			var fullPath = new Uri(folderPath);
			if (fullPath.IsAbsoluteUri && fullPath.IsFile || !fullPath.IsUnc) {
				if (!NativeMethods.PathIsNetworkPath(folderPath)) return true;
			}
			return false;
		}

		public static IEnumerable<string> TryPaths {
			get {
				return PathCandidates.Select(k => k.Key);
			}
		}

		static ISharedSettingsValueProvider Settings {
			get {
				// Reads the current settings on every access.
				return CoreLogic.Instance.SettingsProviderFile.CurrentSettings.Settings;
			}
		}

		/// <summary>
		/// Lazily re-evaluated on each enumeration. The order is: the WriteLogsFolder setting with
		/// environment variables expanded; then LocalApplicationData in interactive sessions or
		/// CommonApplicationData otherwise, if local; then the temp folder. Only the temp candidate
		/// is flagged true.
		/// </summary>
		private static IEnumerable<KeyValuePair<string, bool>> PathCandidates {
			get
			{
				// This custom setting for this is partly a UTA thing. Quite useful for it. Allow override in case
				// we don't have access to user directory for some reason; or to use virtual directory, put it
				// somewhere else (fex old ClientLogs for clients that are still around).
				string logPathCustomSetting =
					Settings.GetValue("WriteLogsFolder").Value as string;
				if (!string.IsNullOrEmpty(logPathCustomSetting)) {
					yield return new KeyValuePair<string, bool>(
						Environment.ExpandEnvironmentVariables(logPathCustomSetting), false);
				}
				// We call for user folder, and not common folder. Reasons:
				// 1) older clients might have that permission; more compatible by default
				// 2) this way we have per-user settings in case multiple users use the same computer
				// 3) some users might have limited ACL permissions, however they are granted just access to foler directly
				string userFolderLogsPath = Environment.GetFolderPath(Environment.UserInteractive ? Environment.SpecialFolder.LocalApplicationData : Environment.SpecialFolder.CommonApplicationData);
				if (EnsurePathIsNotUnc(userFolderLogsPath)) {
					yield return new KeyValuePair<string, bool>(Path.Combine(userFolderLogsPath, "SelveNor", "Logs"), false);
				}
				// Fallback is to try various temp paths for specific platform; also allow either user or program profile path, so we have both logs and webResponse covered, regardless of situation
				yield return new KeyValuePair<string, bool>(Path.Combine(Path.GetTempPath(), "SelveNor"), true);
			}
		}

		private static void DeleteAndIgnoreIOError(FileInfo checkFile) {
			if (checkFile != null) {
				try {
					// Refresh is needed because FileInfo caches Exists from when it was built.
					checkFile.Refresh();
					if (checkFile.Exists)
						checkFile.Delete();
				} catch (IOException) { }
			}
		}

		/// <summary>Gets an always valid log file path</summary>
		/// <returns>
		/// Not null. If a valid candidate is not retrieved, it throws an exception since what the user sends to the service is _vital_. E.g., our help archive. Better not to fail silently.
		/// </returns>
		private static string PickLogFolderPath() {
			// The first folder that can be created and written to wins. An IOException moves on to
			// the next candidate, except on the flagged temp candidate, where it is rethrown.
			// Other exceptions are not caught here.
			foreach (var candidate in PathCandidates) {

				FileInfo checkFile = null;
				try {
					DirectoryInfo di = new DirectoryInfo(candidate.Key);
					if (!di.Exists) {
						di.Create();
					}

					// can make it at this point. Now see if rights are sufficient
					checkFile = new FileInfo(Path.Combine(di.FullName, Guid.NewGuid().ToString("n", CultureInfo.InvariantCulture)+".dat"));
					using (var stCheck = checkFile.OpenWrite()) {
						byte[] testData = Guid.NewGuid().ToByteArray();
						stCheck.Write(testData, 0, testData.Length);
					}
					return di.FullName;
				} catch (IOException) {
					// fails only if has to. What's the point trying adding to a folder that we cannot write anyway?
					if (candidate.Value) {
						throw; // fallback
					}
				} finally {
					// The probe file is removed whether the check passed or failed.
					DeleteAndIgnoreIOError(checkFile);
				}
			}
			return null;
		}

		/// <summary>
		/// Named after the host's assembly, e.g. MyApp.log. Falls back to selvenor.log when there
		/// is no host or the name can't be read.
		/// </summary>
		private static string GetMainLogFileName(object traceHost) {
			string sAssName = null;
			if (traceHost != null) {
				try {
					sAssName = traceHost.GetType().Assembly.GetName().Name;
				} catch { }
			}
			if (string.IsNullOrEmpty(sAssName))
				sAssName = "selvenor";
			return sAssName + ".log";
		}

		/// <summary>
		/// An existing folder is emptied of its top-level files so that earlier runs don't mix in.
		/// Subfolders stay, and so do files whose delete raises IOException.
		/// </summary>
		private void EnsureWebResponseFolder() { 			
			DirectoryInfo di = new DirectoryInfo(this.WebResponseFolder);
			if (!di.Exists) {
				di.Create();
			} else {
				// cleanup
				FileInfo[] previousResponses = di.GetFiles();
				foreach (FileInfo fi in previousResponses) {
					DeleteAndIgnoreIOError(fi);
				} 
			}
		}

		/// <summary>
		/// When set, a response folder is used even if verbose settings are off.
		/// </summary>
		public bool AssumeVerbose { get; set; }

		#region ChainStreamWriter 

		// Used instead of a standard text writer for console wrapping to request output
		class ChainStreamWriter : TextWriter
		{
			/// <summary>
			/// Every write goes to each inner writer in order, and an exception from one skips the
			/// rest. Encoding always reports UTF-8. Disposing this writer doesn't close the inner
			/// writers.
			/// </summary>
			readonly TextWriter[] _copyTo;

			public ChainStreamWriter(params TextWriter[] copyTo) : base(CultureInfo.InvariantCulture)
			{
				this._copyTo = copyTo;
			}

			public override void Write(char value) {
				foreach (var writer in this._copyTo)
					writer.Write(value);
			}

			public override void Write(char[] buffer) {
				foreach (var writer in this._copyTo)
					writer.Write(buffer);
			}

			public override void Write(char[] buffer, int index, int count) {
				foreach (var writer in this._copyTo)
					writer.Write(buffer, index, count);
			}

			public override void Write(string value) {
				foreach (var writer in this._copyTo)
					writer.Write(value);
			}

			public override Encoding Encoding {
				get { return Encoding.UTF8; }
			}

			public override void Flush() {
				foreach (var writer in this._copyTo)
					writer.Flush();
			}
		}

		#endregion ChainStreamWriter


		/// <summary>
		/// Buffers trace output in memory while the main log is being set up, so it can be replayed
		/// into the new log.
		/// </summary>
		class CatchListener : TraceListener
		{
			private StringBuilder sbCatch = new StringBuilder();

			public override void Write(string message) {
				sbCatch.Append(message);
			}

			public override void WriteLine(string message) {
				sbCatch.AppendLine(message);
			}

			public override string ToString() {
				return sbCatch.ToString();
			}
		}

		// state of traces created at runtime. Thread safe.
		sealed class UnloadTraceHandler : IDisposable {

			/// <summary>
			/// On Dispose, every listener added here is removed from Trace.Listeners and disposed,
			/// and disposal errors are ignored.
			/// </summary>
			readonly List<TraceListener> listeners = new List<TraceListener>();

			public void AddListener(string filePath) {
				using (var lf = ClassFactory.WrapDisposable(() => new IgnoreErrorsTextListener(filePath))) {
					this.AddListener(lf.Value);
					lf.Complete();
				}
			}

			public void AddListener(TraceListener traceListener) {
				this.listeners.Add(traceListener);
				Trace.Listeners.Add(traceListener);
			}

			public void Dispose() {
				// Flushes first so pending output reaches the files before they are closed.
				Trace.Flush();
				foreach (var l in this.listeners) {
					Trace.Listeners.Remove(l);
					try {
						l.Dispose();
					} catch { }
				}
				this.listeners.Clear();
			}
		}

		/// <summary>
		/// Write and Flush errors are swallowed so that a failing log file doesn't break the traced
		/// code.
		/// </summary>
		sealed class IgnoreErrorsTextListener : TextWriterTraceListener {
			public IgnoreErrorsTextListener(string fileName) : base(fileName) {
			}

			public override void Flush() {
				try {
					base.Flush();
				} catch { }
			}

			public override void Write(string message) {
				try {
					base.Write(message);
				} catch {
				}
			}

			public override void WriteLine(string message) {
				try {
					base.WriteLine(message);
				} catch {
				}
			}
		}


		/// <summary>
		/// Order matters. oldLog captures everything traced during setup, and the finally detaches
		/// it and writes its text into the listeners now registered. Setup errors inside the try
		/// are reported through the UI, not thrown.
		/// </summary>
		private void PopulateTraceHandler(UnloadTraceHandler traceHandler, object traceHost) {
			using (var oldLog = new CatchListener()) {
				// send the previous log too
				this.CoreTraceFolder = PickLogFolderPath();
				try {

					Trace.Listeners.Add(oldLog);

					var s = Settings;
					// The WriteWebResponse setting wins. Otherwise verbose mode uses webResponses
					// under the log folder. Otherwise response tracing stays off.
					this.WebResponseFolder = s.GetValue("WriteWebResponse").Value as string;
					if (string.IsNullOrEmpty(this.WebResponseFolder) && (AssumeVerbose || s.IsVerboseSettingsEnabled()))
						this.WebResponseFolder = Path.Combine(this.CoreTraceFolder, "webResponses");
					if (!string.IsNullOrEmpty(this.WebResponseFolder)) {
						Utils.ExecuteAndLogError(this.EnsureWebResponseFolder);
					}

					// just a precaution
					var mainLogFile = Path.Combine(this.CoreTraceFolder, GetMainLogFileName(traceHost));
					// Each start replaces the previous main log. A failed delete is ignored.
					DeleteAndIgnoreIOError(new FileInfo(mainLogFile));

					traceHandler.AddListener(mainLogFile);

				} catch (Exception ex) {
					CoreLogic.Instance.UiHelper.UiNotifyError(ex);
                } finally {
					Trace.Flush();
					Trace.Listeners.Remove(oldLog);
					// Replays the captured setup output into the listeners now registered,
					// including the main log.
					Trace.WriteLine(oldLog.ToString());
				}
			}
		}

		/// <summary>
		/// Always returns the handler. Setup errors are shown through the UI helper, and UI
		/// failures are ignored. Dispose the result to detach and close the log listeners.
		/// </summary>
		public IDisposable StartTracing(object traceHost) {
			UnloadTraceHandler traceHandler = new UnloadTraceHandler();
			try {
				this.PopulateTraceHandler(traceHandler, traceHost);

				Trace.AutoFlush = true;
				// The global lock serialises listener calls across threads, and AutoFlush writes
				// each message out immediately.
				Trace.UseGlobalLock = true;
				// be specific in the log start time
				var asm = traceHost == null ? System.Reflection.Assembly.GetEntryAssembly() : traceHost.GetType().Assembly;
				var threadInfo = Thread.CurrentThread.IsBackground ? "(background)" : "(foreground)";
				Utils.TraceInformation($"Started, version {asm.GetName().Version}, threadid {Thread.CurrentThread.ManagedThreadId}, {threadInfo}.");
			} catch (Exception ex) {
				try {
					CoreLogic.Instance.UiHelper.UiNotifyError(ex);
				} catch { }
			}
			return traceHandler;
		}
	}

} // end of SelveNor.Services

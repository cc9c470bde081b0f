/*
 * Sets up System.Diagnostics tracing for the process: a main log file in the first writable
 * candidate folder, and optionally per-request HTML trace files in a web-response folder.
 * StartCatchTracer can buffer trace output in memory before configuration exists. StartTracing
 * then picks the folders, registers a file listener through an UnloadTraceHandler, and replays the
 * buffered output into the new log. WebResponseFolder is only filled in during StartTracing. Until
 * then, GetWriteTraceFile returns null and GetRequestTracer returns a tracer that writes nothing.
 * Disposing the handler returned by StartTracing flushes the trace and detaches and disposes the
 * listeners it added.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using SelveNor.Fta;
using SelveNor.HttpHelpers;
using SelveNor.Settings;

#pragma warning disable 1591
namespace SelveNor.Services
{
    public class DefaultTracingModule : ITracingModule, IHttpTracer
    {
        /// <summary>
        ///  Record early traces, that may later be saved in a later log file.
        /// </summary>
        private static CatchListener catchListener;

        /// <summary>
        /// Returns null while no web-response folder is configured. The TraceFile is in overwrite
        /// mode, so each WriteTraceContent call replaces the whole file content.
        /// </summary>
        public ITraceFile GetWriteTraceFile(string filePrefix, string fileSuffix)
        {
            var traceWritePath = GetWriteTraceFilePath(filePrefix, fileSuffix);
            if (!string.IsNullOrWhiteSpace(traceWritePath))
                return new TraceFile(traceWritePath, false);

            return null;
        }

        /// <summary>
        /// The loop body is the try/catch. Any failure on attempts 0 to 2 retries with the next
        /// suffix ("request", "request1", "request2", "request3"). The fourth failure is rethrown.
        /// When no folder is configured, the tracer has no file and its writes are dropped.
        /// </summary>
        public IRequestTracer GetRequestTracer(IHttpRequestService request)
        {
            if (request == null)
                throw new ArgumentNullException("request");

            for (int index = 0; ; index++)
            try
            {
                string fileName = "request";
                if (index > 0)
                    fileName += index.ToString("0", CultureInfo.InvariantCulture);

                string filePath = GetWriteTraceFilePath(null, fileName);
                if (!string.IsNullOrEmpty(filePath))
                {
                    var tracer = new RequestTracer(filePath, request);
                    try
                    {
                        // The request URI is always the first line of the file. If writing it
                        // fails, the open StreamWriter is disposed before rethrowing, so the retry
                        // with the next name does not leave the previous file handle open.
                        tracer.WriteLine(request.RequestUri.ToString());
                        return tracer;
                    }
                    catch
                    {
                        tracer.Dispose();
                        throw;
                    }
                }
                else return new RequestTracer(null, request);
            }
            catch
            {
                if (index >= 3)
                    throw;
            }
        }

        /// <summary>
        /// Returns null when WebResponseFolder is empty, and creates the folder if needed. The name
        /// is built from local time as prefix_yyyy_MM_dd_HH_mm_ss_ffff_suffix. For example, prefix
        /// "x", suffix "request" and 5 ms give "x_&lt;date and time&gt;_0005_request.htm".
        /// </summary>
        private string GetWriteTraceFilePath(string filePrefix, string fileSuffix)
        {
            var folder = WebResponseFolder;
            if (string.IsNullOrEmpty(folder))
                return null;

            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            var d = DateTime.Now;
            var prefix = filePrefix ?? "";
            if (prefix.Length > 0)
                prefix += "_";

            var suffix = fileSuffix ?? "";
            if (suffix.Length > 0)
                suffix = "_" + suffix;

            var baseName = Path.Combine(folder, string.Format(CultureInfo.InvariantCulture, prefix + "{0:00}_{1:00}_{2:00}_{3:00}_{4:00}_{5:00}_{6:0000}{7}",
                d.Year, d.Month, d.Day, d.Hour, d.Minute, d.Second, d.Millisecond, suffix));

            const int MaxWriteTracesPerSecond = 100;
            string result = null;
            // Collision handling: the first try has no counter, and the following tries use "_2",
            // "_3" and so on. At extension 100 the name ending "_101.htm" is returned even if it
            // exists, so that file is then overwritten.
            for (int extension = 0; ; extension++)
            {
                var name = baseName + (extension <= 0 ? "" : "_" + (extension + 1).ToString("0", CultureInfo.InvariantCulture)) + ".htm";
                if (extension >= MaxWriteTracesPerSecond || !File.Exists(name))
                {
                    result = name;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Set only by PopulateTraceHandler, either from the WriteWebResponse setting or, in
        /// verbose mode, as a "webResponses" subfolder of CoreTraceFolder.
        /// </summary>
        public string WebResponseFolder { get; private set; }

        /// <summary>
        /// Result of PickLogFolderPath; the main log file is created here.
        /// </summary>
        public string CoreTraceFolder { get; private set; }

        #region class IgnoreErrorsTextListener
        /// <summary>
        /// Base listener that rewrites the source and id of the two TraceEvent overloads below
        /// before the standard formatting runs. Other entry points such as TraceData are passed
        /// through unchanged.
        /// </summary>
        private abstract class FixedDataTraceListener : TraceListener
        {
            /// <summary>
            /// Compared against the event source to recognise the default source names that carry
            /// no information.
            /// </summary>
            private static readonly string CurrentAppDomainName = AppDomain.CurrentDomain.FriendlyName;
            private static readonly string CurrentProcessName = GetCurrentProcessName() + ".EXE";

            #region Methods
            private static string GetCurrentProcessName()
            {
                using (var p = Process.GetCurrentProcess())
                    return p.ProcessName;
            }

            /// <summary>
            /// A source equal to the app domain name or to the process name plus ".EXE" is blanked;
            /// any other source gets a trailing space. The local timestamp is then appended, so
            /// source "Http" becomes "Http " followed by yyyy-MM-dd HH:mm:ss.fff. An id of 0 is
            /// replaced by the numeric thread id, and stays 0 if the thread id cannot be parsed.
            /// </summary>
            private static void FixTraceData(TraceEventCache eventCache, ref string source, ref int id)
            {
                // http://support.microsoft.com/kb/722572
                // http://www.codeproject.com/Articles/117927/Having-your-Cake-and-Eating-it-Too-with-TraceListe

                if (source == CurrentAppDomainName || source == CurrentProcessName)
                    source = "";
                else
                    source = source + " ";
                
                source += eventCache.DateTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

                if (id == 0)
                {
                    if (!int.TryParse(eventCache.ThreadId, System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                        id = 0;
                }
            }

            public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
            {
                FixTraceData(eventCache, ref source, ref id);
                base.TraceEvent(eventCache, source, eventType, id, message);
            }

            public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
            {
                FixTraceData(eventCache, ref source, ref id);
                base.TraceEvent(eventCache, source, eventType, id, format, args);
            }
            #endregion // Methods
        }

        /// <summary>
        /// File listener that forwards to a TextWriterTraceListener. It runs Write, WriteLine and
        /// Flush through Utils.ExecuteAndReturnError and discards the returned error, so a failing
        /// log file does not surface to code that calls Trace. Close is forwarded directly.
        /// </summary>
        private class IgnoreErrorsTextListener : FixedDataTraceListener
        {
            #region Fields
            private readonly TextWriterTraceListener _chainedListener;
            #endregion // Fields

            #region Initialization
            public IgnoreErrorsTextListener(string fileName)
            {
                _chainedListener = new TextWriterTraceListener(fileName);
                // No extra option lines (timestamp, callstack and so on) are added, because
                // FixTraceData already puts the time into the source.
                this.TraceOutputOptions = TraceOptions.None;
            }
            #endregion // Initialization

            #region Methods
            public override void Flush()
            {
                Utils.ExecuteAndReturnError(_chainedListener.Flush);
            }

            public override bool IsThreadSafe
            {
                get { return _chainedListener.IsThreadSafe; }
            }

            public override void Close()
            {
                _chainedListener.Close();
            }

            public override void Write(string message)
            {
                Utils.ExecuteAndReturnError(() => _chainedListener.Write(message));
            }

            public override void WriteLine(string message)
            {
                Utils.ExecuteAndReturnError(() => _chainedListener.WriteLine(message));
            }

            protected override void Dispose(bool disposing)
            {
                // The base listener is disposed first, then the wrapped file listener it owns.
                base.Dispose(disposing);
                if (disposing)
                    _chainedListener.Dispose();
            }
            #endregion // Methods
        }
        #endregion // class IgnoreErrorsTextListener

        #region class ChainStreamWriter
        /// <summary>
        /// Writer that repeats every write and flush on each target in the order given. It reports
        /// UTF-8 whatever the targets use. GetWriter passes the caller's writer first and the
        /// request file second.
        /// </summary>
        private class ChainStreamWriter : TextWriter
        {
            private readonly TextWriter[] _copyTo;

            public ChainStreamWriter(params TextWriter[] copyTo)
                : base(CultureInfo.InvariantCulture)
            {
                _copyTo = copyTo;
            }

            public override void Write(char value)
            {
                foreach (var writer in _copyTo)
                    writer.Write(value);
            }

            public override void Write(char[] buffer)
            {
                foreach (var writer in _copyTo)
                    writer.Write(buffer);
            }

            public override void Write(char[] buffer, int index, int count)
            {
                foreach (var writer in _copyTo)
                    writer.Write(buffer, index, count);
            }

            public override void Write(string value)
            {
                foreach (var writer in _copyTo)
                    writer.Write(value);
            }
            public override System.Text.Encoding Encoding
            {
                get { return System.Text.Encoding.UTF8; }
            }

            public override void Flush()
            {
                foreach (var writer in _copyTo)
                    writer.Flush();
            }
        }
        #endregion // class ChainStreamWriter

        #region class TraceFile
        /// <summary>
        /// Append mode is used by RequestTracer. When Writer is set, text goes through that
        /// already-open StreamWriter, because the file is held open by it. Otherwise
        /// File.AppendAllText is used. Non-append mode overwrites the file.
        /// </summary>
        private class TraceFile : ITraceFile
        {
            private readonly string writePath;
            private readonly bool _appendMode;

            internal TextWriter Writer { get; set; }

            public TraceFile(string writePath, bool appendMode)
            {
                this.writePath = writePath;
                _appendMode = appendMode;
            }

            public void WriteTraceContent(string fullContent)
            {
                fullContent = fullContent??"";

                if (_appendMode)
                {
                    if (Writer != null)
                        Writer.WriteLine(fullContent);
                    else
                        File.AppendAllText(writePath, fullContent + Environment.NewLine);
                }
                else File.WriteAllText(writePath, fullContent);
            }

            public void WriteErrorInfo(string errorInfo)
            {
                // The suffix is appended to the full path, extension included, so "x.htm" yields
                // "x.htmerror.txt".
                File.WriteAllText(writePath + "error.txt", errorInfo??"");
            }
        }
        #endregion // class TraceFile

        #region class RequestTracer
        /// <summary>
        /// With a file name, this opens a StreamWriter that overwrites the file and flushes on
        /// every write. Without one, every write is a no-op and TraceFile returns null. The request
        /// header block is written lazily, at most once, on the first TraceFile access or on
        /// Dispose.
        /// </summary>
        private class RequestTracer : IRequestTracer
        {
            #region Fields
            private readonly TextWriter _writer;
            private readonly IHttpRequestService _rq;
            private readonly string _filePath;
            private bool _headerWritten;
            #endregion // Fields

            public ITraceFile TraceFile
            {
                get
                {
                    FlushRequestHeader();
                    // Each access creates a new TraceFile that shares the same open writer and
                    // appends after the header.
                    return _filePath == null ? null : new TraceFile(_filePath, true) { Writer = _writer };
                }
            }

            #region Initialization
            public RequestTracer(string fileName, IHttpRequestService request)
            {
                _rq = request;
                if (!string.IsNullOrEmpty(fileName))
                {
                    _filePath = fileName;
                    var writer = new StreamWriter(fileName);
                    try
                    {
                      // Set inside the try so that a failure disposes the just-opened stream
                      // instead of leaving it open.
                      writer.AutoFlush = true;
                    }
                    catch
                    {
                        writer.Dispose();
                        throw;
                    }
                    _writer = writer;
                }
            }
            #endregion // Initialization

            #region Methods
            /// <summary>
            /// Lines written through WriteLine or GetWriter before the first call land above this
            /// header. The URI line written by GetRequestTracer always comes first.
            /// </summary>
            private void FlushRequestHeader()
            {
                if (!_headerWritten)
                {
                    {
                        if (_writer != null)
                            _writer.WriteLine(string.Format(CultureInfo.CurrentCulture, "Method: {0}\r\nContent-type:{1}\r\nContent-Length:{2}", _rq.Method, _rq.ContentType, _rq.ContentLength));
                    }
                    _headerWritten = true;
                }
            }

            /// <summary>
            /// The header is written even if TraceFile was never read, and only then is the writer
            /// closed.
            /// </summary>
            public void Dispose()
            {
                FlushRequestHeader();
                if (_writer != null)
                    _writer.Close();
            }

            public TextWriter GetWriter(TextWriter copyTo)
            {
                // Without a file, the chain still forwards to copyTo, so callers get their own
                // output either way.
                return _writer != null ? new ChainStreamWriter(copyTo, _writer) : new ChainStreamWriter(copyTo);
            }

            public void WriteLine(string line)
            {
                if (_writer != null)
                    _writer.WriteLine(line);
            }
            #endregion // Methods
        }
        #endregion // class RequestTracer

        #region class UnloadTraceHandler
        /// <summary>
        /// Handed to the caller of StartTracing as its IDisposable. It owns only the listeners
        /// added through it and leaves other Trace.Listeners entries untouched.
        /// </summary>
        private sealed class UnloadTraceHandler : IDisposable
        {
            private readonly List<TraceListener> listeners = new List<TraceListener>();

            public void AddListener(string filePath)
            {
                // Complete is reached only after the listener was registered, so a failure in
                // AddListener does not mark the wrapped listener as completed.
                using (var r = ClassFactory.WrapDisposable(() => new IgnoreErrorsTextListener(filePath)))
                {
                    AddListener(r.Value);
                    r.Complete();
                }
            }

            public void AddListener(TraceListener traceListener)
            {
                listeners.Add(traceListener);
                Trace.Listeners.Add(traceListener);
            }

            public void Dispose()
            {
                // Flushes first so that buffered output reaches the files before the listeners are
                // detached and disposed.
                Trace.Flush();

                foreach (var listener in listeners)
                {
                    Trace.Listeners.Remove(listener);
                    SelveNor.Utils.SafeDispose(listener);
                }

                listeners.Clear();
            }
        }
        #endregion // class UnloadTraceHandler

        #region class CatchListener
        /// <summary>
        /// Keeps all trace text in memory until ToString is read. It gets the same source and
        /// thread-id rewrite as the file listener, so replayed lines match the log format.
        /// </summary>
        private class CatchListener : FixedDataTraceListener
        {
            private StringBuilder sbCatch = new StringBuilder();

            public override void Write(string message)
            {
                sbCatch.Append(message);
            }

            public override void WriteLine(string message)
            {
                sbCatch.AppendLine(message);
            }

            public override string ToString()
            {
                return sbCatch.ToString();
            }
        }
        #endregion // class CatchListener

        /// <summary>
        /// The candidate folders in the order PickLogFolderPath tries them, without the
        /// fatal-failure flag.
        /// </summary>
        public static IEnumerable<string> TryPaths
        {
            get { return PathCandidates.Select(k => k.Key); }
        }

        /// <summary>
        /// Re-read through CoreLogic.Instance on every access, so each enumeration of
        /// PathCandidates sees the current settings.
        /// </summary>
        private static Settings.ISharedSettingsValueProvider Settings
        {
            get { return CoreLogic.Instance.SettingsProviderFile.CurrentSettings.Settings; }
        }

        /// <summary>
        /// True only when the path is not UNC and the native network-path check also rejects it.
        /// </summary>
        private static bool EnsurePathIsNotUnc(string folderPath)
        {
            var folderUri = new Uri(folderPath);
            return ((folderUri.IsAbsoluteUri && folderUri.IsFile) || !folderUri.IsUnc) && !NativeMethods.PathIsNetworkPath(folderPath);
        }

        /// <summary>
        /// Lazy sequence of folder and fatal-on-failure pairs. It yields the configured
        /// WriteLogsFolder (with environment variables expanded), then SelveNor\Logs under the
        /// per-user data folder for interactive sessions or the all-users data folder otherwise
        /// (skipped if on the network), then SelveNor under the temp path. Only the temp entry is
        /// fatal.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, bool>> PathCandidates
        {
            get
            {
                var logFolder = Settings.GetValue("WriteLogsFolder").Value as string;
                if (!string.IsNullOrEmpty(logFolder))
                    yield return new KeyValuePair<string, bool>(Environment.ExpandEnvironmentVariables(logFolder), false);
                
                var logDir = Environment.GetFolderPath(Environment.UserInteractive ? Environment.SpecialFolder.LocalApplicationData : Environment.SpecialFolder.CommonApplicationData);
                if (EnsurePathIsNotUnc(logDir))
                    yield return new KeyValuePair<string, bool>(Path.Combine(logDir, "SelveNor", "Logs"), false);

                yield return new KeyValuePair<string, bool>(Path.Combine(Path.GetTempPath(), "SelveNor"), true);
            }
        }

        private static void DeleteAndIgnoreIOError(FileInfo checkFile)
        {
            if (checkFile == null) return;
            try
            {
                // FileInfo caches its state, so Refresh is needed before Exists is trusted. Only
                // IOException is ignored; other exceptions such as access denied propagate.
                checkFile.Refresh();
                if (checkFile.Exists)
                    checkFile.Delete();
            }
            catch (IOException)
            {
                // ignore
            }
        }

        /// <summary>
        /// Proves each candidate is writable by creating it if needed, writing 16 random bytes to a
        /// randomly named .dat file, and deleting that file in finally. The first success wins.
        /// IOException and UnauthorizedAccessException skip silently and other errors are logged
        /// and skipped, but any failure on the temp entry is rethrown. This means a read-only
        /// configured folder falls through to the data folder.
        /// </summary>
        private static string PickLogFolderPath()
        {
            foreach (var pair in PathCandidates)
            {
                FileInfo checkFile = null;
                try
                {
                    var logDir = new DirectoryInfo(pair.Key);
                    if (!logDir.Exists)
                        logDir.Create();

                    checkFile = new FileInfo(Path.Combine(logDir.FullName,
                        Guid.NewGuid().ToString("n", CultureInfo.InvariantCulture) + ".dat"));
                    using (var r = checkFile.OpenWrite())
                    {
                        var data = Guid.NewGuid().ToByteArray();
                        r.Write(data, 0, data.Length);
                    }

                    return logDir.FullName;
                }
                catch (Exception ex)
                {
                    if (!(ex is IOException || ex is UnauthorizedAccessException))
                        Utils.LogError(ex);
                    if (pair.Value)
                        throw;
                }
                finally
                {
                    DeleteAndIgnoreIOError(checkFile);
                }
            }

            return null;
        }

        /// <summary>
        /// Names the main log after the host object's assembly, for example "MyApp.log", falling
        /// back to "selvenor.log" when there is no host or reflection fails.
        /// </summary>
        private static string GetMainLogFileName(object traceHost)
        {
            string arName = null;
            // try to log with the host assembly name
            if (traceHost != null)
            {
                try
                {
                    // Any reflection failure is swallowed and falls back to the default name.
                    arName = traceHost.GetType().Assembly.GetName().Name;
                }
                catch
                {
                }
            }
            if (string.IsNullOrEmpty(arName))
                arName = "selvenor";

            return arName + ".log";
        }

        /// <summary>
        /// Creates the folder, or empties the top-level files of an existing one, so every start
        /// begins with no web responses from earlier runs. Subfolders are kept, and files that
        /// cannot be deleted because of IO errors stay.
        /// </summary>
        private void EnsureWebResponseFolder()
        {
            var dir = new DirectoryInfo(WebResponseFolder);
            if (!dir.Exists)
                dir.Create();
            else
            {
                foreach (var f in dir.GetFiles())
                    DeleteAndIgnoreIOError(f);
            }
        }

        /// <summary>
        /// Forces the default web-response folder even when verbose settings are off. It only has
        /// an effect if set before StartTracing.
        /// </summary>
        public bool AssumeVerbose { get; set; }

        /// <summary>
        /// CoreTraceFolder is chosen before the try, so a failure of the fatal temp candidate
        /// escapes to StartTracing. Setting reads happen while the catch listener records, and any
        /// error is shown through the UI helper. The finally block always detaches the buffer and
        /// replays it through Trace, where it reaches the new file listener if one was added.
        /// </summary>
        private void PopulateTraceHandler(UnloadTraceHandler traceHandler, object traceHost)
        {
            using (var catchListenerSetup = new CatchListener())
            {
                CoreTraceFolder = PickLogFolderPath();
                try
                {
                    // add catching listener before try accessing the settings: this may cause tracing data
                    Trace.Listeners.Add(catchListenerSetup);

                    var settings = Settings;

                    WebResponseFolder = settings.GetValue("WriteWebResponse").Value as string;
                    if (string.IsNullOrEmpty(WebResponseFolder))
                    {
                        if (AssumeVerbose || settings.IsVerboseSettingsEnabled())
                            WebResponseFolder = Path.Combine(CoreTraceFolder, "webResponses");
                    }

                    if (!string.IsNullOrEmpty(WebResponseFolder))
                        Utils.ExecuteAndLogError(EnsureWebResponseFolder);

                    var logFile = Path.Combine(CoreTraceFolder, GetMainLogFileName(traceHost));
                    // The previous run's log is deleted, so each start writes a fresh main log.
                    DeleteAndIgnoreIOError(new FileInfo(logFile));
                    traceHandler.AddListener(logFile);
                }
                catch (Exception ex)
                {
                    CoreLogic.Instance.UiHelper.UiNotifyError(ex);
                }
                finally
                {
                    Trace.Flush();
                    Trace.Listeners.Remove(catchListenerSetup);
                    Trace.WriteLine(catchListenerSetup.ToString());
                }
            }
        }

        /// <summary>
        /// Ends other processes with the same name in the same session. Each one is asked to close
        /// its main window and given one second, then killed if it is still running. Each process
        /// is handled inside ExecuteAndLogError, so one failure does not stop the others.
        /// </summary>
        private static void CleanupLingeringProcesses()
        {
            // cleanup old processes
            int curSessionId;
            int curProcId;
            string procName;

            using (var proc = Process.GetCurrentProcess())
            {
                curSessionId = proc.SessionId;
                curProcId = proc.Id;
                procName = proc.ProcessName;
            }

            var lingeringProcesses = Process.GetProcessesByName(procName);
            foreach (var pExam in lingeringProcesses)
            {
                if (pExam.Id == curProcId) continue;
                if (pExam.SessionId != curSessionId) continue;

                Utils.ExecuteAndLogError(() =>
                {
                    var procId = pExam.Id;
                    //if processes are running under different users, signal and kill may fail.
                    string processFileName = Utils.ExecuteAndLogError(() => pExam.MainModule.FileName, "?");

                    Utils.TraceInformation(string.Format("Terminating process {0}: {1}", procId, processFileName));
                    pExam.CloseMainWindow();
                    pExam.WaitForExit(1000);
                    if (!pExam.HasExited)
                    {
                        pExam.Kill();
                        Utils.TraceInformation(string.Format("Killed process {0}: {1}", procId, processFileName));
                    }
                });
            }
        }

        /// <summary>
        /// Call before StartTracing so that trace output written during early startup is kept.
        /// Repeated calls do nothing while a buffer is active.
        /// </summary>
        public static void StartCatchTracer()
        {
            if (catchListener == null)
            {
                catchListener = new CatchListener();
                System.Diagnostics.Trace.Listeners.Add(catchListener);
            }
        }

        /// <summary>
        /// Initialization errors are caught and shown through the UI helper, and the handler is
        /// still returned, possibly with no file listener. The handler is disposed only when an
        /// exception escapes these wrappers. The caller must dispose the result to detach the
        /// listeners.
        /// </summary>
        public IDisposable StartTracing(object traceHost, bool cleanHostProcesses)
        {
            var traceHandler = new UnloadTraceHandler();
            try
            {
                // Any error from the private StartTracing comes back as a value here instead of
                // being thrown.
                var initializationEx = Utils.ExecuteAndReturnError(() => StartTracing(traceHost, cleanHostProcesses, traceHandler));
                if (initializationEx != null)
                    Utils.ExecuteAndReturnError(() => CoreLogic.Instance.UiHelper.UiNotifyError(initializationEx));
            }
            catch
            {
                traceHandler.Dispose();
                throw;
            }
            return traceHandler;
        }

        /// <summary>
        /// Order matters: lingering processes are ended first, then the folders and listener are
        /// set up, then global trace options are set. The start line is written next, and only then
        /// is the early buffer replayed between markers, so it follows the start line in the log.
        /// </summary>
        private void StartTracing(object traceHost, bool cleanHostProcesses, UnloadTraceHandler traceHandler)
        {
            if (cleanHostProcesses)
                Utils.ExecuteAndLogError(CleanupLingeringProcesses);

            PopulateTraceHandler(traceHandler, traceHost);

            Trace.AutoFlush = true;
            Trace.UseGlobalLock = true; // if this is a multi thread trace, then let the trace listeners take precedence: a single lock for every tracing operation

            // The version reported is that of the host object's assembly, or of the entry assembly
            // when there is no host.
            var myAssembly = (traceHost == null) ? Assembly.GetEntryAssembly() : traceHost.GetType().Assembly;
            var threadFlag = (Thread.CurrentThread.IsBackground) ? "(background)" : "(foreground)";
            
            Utils.TraceInformation(string.Format("Started, version {0}, thread {1}, {2}.", myAssembly.GetName().Version, Thread.CurrentThread.ManagedThreadId, threadFlag));

            if (catchListener != null)
            {
                var catchTraceContent = catchListener.ToString();
                // Detached before replaying, so the replayed text is not captured into the buffer
                // again.
                Trace.Listeners.Remove(catchListener);
                catchListener = null;

                if (!string.IsNullOrEmpty(catchTraceContent))
                {
                    // re-fill the initial contents
                    Trace.WriteLine("-- Begin Initialization trace --");
                    Trace.WriteLine(catchTraceContent);
                    Trace.WriteLine("-- End Initialization trace --");
                }

            }
        }
    }
}

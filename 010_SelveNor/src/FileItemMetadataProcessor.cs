/*
 * Runs an external process on one source file and turns its outcome into a processing state and an
 * error message. Run starts the process through the settings worker, waits up to Timeout, then
 * calls ReadError. ReadError scans the log file, standard error and standard output for a message
 * and, once the process has exited, fixes the final state. State, CancelProcessing and ReadError
 * share the nullable state field, so a cancellation recorded before exit is kept. ProcessedFile
 * then locates the output at the path chosen in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace SelveNor {
    public sealed class FileItemMetadataProcessor : IFileItemMetadataProcessor, IDisposable {
        private readonly string _sourceFilePath;
        private string SourceFileName { get { return Path.GetFileName(_sourceFilePath); } }

        /// <summary>
        /// Output path handed to the process; ProcessedFile checks it both as a file and as a
        /// folder holding a file of the same name.
        /// </summary>
        private readonly FileInfo fileCandidate; 
        private DirectoryInfo folderCandidate;
        private string _errorMessageReturned;
        private FileInfo _processedFile;
        /// <summary>
        /// Null means not decided yet, so State works it out from the process; once set to Error,
        /// Finished or Canceled it is returned as is.
        /// </summary>
        private ProcessingState? state = null;
        private TimeSpan _timeout;
        /// <summary>
        /// Set once the process has exited and its output was read, so later ReadError calls keep
        /// the first result.
        /// </summary>
        private bool finalErrorOutputSet;

        private IReadErrorSource standardErrorSource;
        private IReadErrorSource standardOutputSource;
        private IReadErrorSource logFileSource;
        private readonly FileItemMetadataProcessorSettingsWorker settingsWorker;

        private interface IReadErrorSource {
            string ReadError();
            string Source { get; }
        }

        /// <summary>
        /// Each call appends what the stream yields now and returns all text gathered so far, so a
        /// second read still includes the earlier output.
        /// </summary>
        private class ReadErrorFromStreamAppend : IReadErrorSource {
            private readonly StreamReader reader;
            public string Source { get; set; }
            private readonly StringBuilder _value = new StringBuilder();
            public ReadErrorFromStreamAppend(StreamReader reader) {
                this.reader = reader;
            }
            public string ReadError() {
                _value.Append(reader.ReadToEnd());
                return _value.ToString();
            }
        }

        private class ReadErrorFromFile : IReadErrorSource {
            private readonly FileInfo _file;
            public string Source { get { return _file.Name; } }
            public ReadErrorFromFile(string filePath) {
                _file = new FileInfo(filePath);
            }
            /// <summary>
            /// Re-reads the whole file on each call, opened with ReadWrite sharing so a file still
            /// open for writing can be read; a missing file gives an empty string.
            /// </summary>
            public string ReadError() {
                _file.Refresh();
                if(_file.Exists) {
                    using(var stream = new StreamWrapper(_file.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) {
                        using(var sr = stream.OpenReader()) {
                            return sr.ReadToEnd();
                        }
                    }
                }
                return "";
            }
        }

        /// <summary>
        /// Yields the log file, then standard error, then standard output, and stores each in a
        /// field on first use, so every enumeration reuses the same readers and the text they have
        /// gathered.
        /// </summary>
        private IEnumerable<IReadErrorSource> ReadErrorSources {
            get {
                {
                    var sourceFile = settingsWorker.CurrentLogFilePath;
                    if(!String.IsNullOrEmpty(sourceFile)) {
                        yield return logFileSource = logFileSource ?? new ReadErrorFromFile(sourceFile);
                    }
                }
                {
                    var process = settingsWorker.Process;
                    // The streams are read to the end only once the process has exited, so reading never waits on it.
                    if(process != null && process.HasExited) {
                        yield return standardErrorSource = standardErrorSource ?? new ReadErrorFromStreamAppend(process.StandardError) {
                            Source = "StandardError"
                        };
                        yield return standardOutputSource = standardOutputSource ?? new ReadErrorFromStreamAppend(process.StandardOutput) {Source = "StandardOutput"};
                    }
                }
            }
        }

        /// <summary>
        /// A null result from ProcessErrorMessage, or a non-empty one, ends the search; an empty
        /// string moves on to the next source. A source that throws is traced and skipped.
        /// </summary>
        private void ReadError() {
            if(finalErrorOutputSet) {
                return; //не надо лишний раз парсить процесс
            }
            string errorMessage = null;
            foreach(var readErrorSource in ReadErrorSources) {
                try {
                    Utils.TraceVerbose(
                        String.Format(CultureInfo.CurrentCulture, "Reading content from {0}", readErrorSource.Source));
                    var content = readErrorSource.ReadError() ?? "";
                    if(!String.IsNullOrEmpty(content)) {
                        errorMessage = settingsWorker.Settings.ProcessErrorMessage(content);
                        if(errorMessage == null || !String.IsNullOrEmpty(errorMessage)) {
                            //нашли сообщение об ошибке
                            break;
                        }
                    }
                } catch(Exception ex) {
                    Utils.Trace(ex);
                }
            }
            // Example: nothing found and exit code 3 gives "Process exited with code 3"; exit code
            // 0 leaves the message empty.
            var process = settingsWorker.Process;
            if(process != null) {
                //если мы ничего на не нашли, но не должны ничего выводить, то выводим код выхода
                if(String.IsNullOrEmpty(errorMessage)) {
                    if(process.HasExited) {
                        if(process.ExitCode != 0)
                            errorMessage = string.Format(CultureInfo.CurrentCulture,
                                "Process exited with code {0}", process.ExitCode);
                    }
                }
            }
            _errorMessageReturned = errorMessage;
            // While the process is still running the state stays unset, so State reports
            // InProgress and ReadError can run again later.
            if(process != null && process.HasExited) {
                finalErrorOutputSet = true; //сообщение получено окончательно
                if(state != ProcessingState.Canceled) {
                    if(!String.IsNullOrEmpty(errorMessage)) {
                        state = ProcessingState.Error;
                    } else {
                        state = ProcessingState.Finished;
                    }
                }
            }
        }

        public FileItemMetadataProcessor(FileItemMetadataProcessorSettings settings, string sourceFilePath) {
            if(settings == null) {
                throw new ArgumentNullException("settings");
            }

            // Must be set before SourceFileName is read on the next line.
            _sourceFilePath = sourceFilePath;
            fileCandidate = settings.OutputFileHandler.GetFile(SourceFileName).File;
            //создаём папку рабочего последователя, чтобы в неё положить файл со временем
            fileCandidate.Directory.Create();
            // Goes through the Timeout setter, so a zero or negative default, such as 0 seconds,
            // later reads as 10 seconds.
            Timeout = settings.DefaultTimeout;
            settingsWorker = new FileItemMetadataProcessorSettingsWorker(settings);
        }

        public MetadataCleanFailureAction MetadataCleanFailureAction {
            get {
                return settingsWorker.Settings.MetadataCleanFailureAction;
            }
        }

        /// <summary>
        /// With a mask set, the raw message goes to Utils.Format with the source file name; with no
        /// mask or no message it is returned unchanged.
        /// </summary>
        public string ErrorMessage {
            get {
                if(!String.IsNullOrEmpty(_errorMessageReturned)) {
                    string errorMessageMask = settingsWorker.Settings.ErrorMessageMask;
                    if (!String.IsNullOrEmpty(errorMessageMask)) {
                        return Utils.Format(errorMessageMask, SourceFileName, _errorMessageReturned);
                    }
                }
                return _errorMessageReturned;
            }
        }

        public void Dispose() {
            settingsWorker.Dispose();
        }

        /// <summary>
        /// Resolved lazily and kept once found; while neither the file nor a folder at that path
        /// exists it returns null and checks again next time.
        /// </summary>
        public FileInfo ProcessedFile {
            get {
                if(_processedFile == null) {
                    fileCandidate.Refresh();
                    if(fileCandidate.Exists) {
                        _processedFile = fileCandidate;
                    } else {
                        if(folderCandidate == null) {
                            folderCandidate = new DirectoryInfo(fileCandidate.FullName);
                        } else {
                            folderCandidate.Refresh();
                        }
                        if(folderCandidate.Exists) {
                            _processedFile = new FileInfo(Path.Combine(fileCandidate.FullName, fileCandidate.Name));
                        }
                    }
                }
                return _processedFile;
            }
        }
        
        /// <summary>
        /// A stored state wins; otherwise no process means NotStarted, a running one InProgress,
        /// and an exited one triggers ReadError, falling back to Finished.
        /// </summary>
        public ProcessingState State { get {
            if (state.HasValue) {
                return state.Value;
            }
            var process = settingsWorker.Process;
            if (process == null) {
                return ProcessingState.NotStarted;
            }
            process.Refresh();
            if (process.HasExited) {
                ReadError();
                return state ?? ProcessingState.Finished;
            }
            return ProcessingState.InProgress;
        } }

        public TimeSpan Timeout { get {
            if(_timeout <= TimeSpan.Zero) {
                return TimeSpan.FromSeconds(10);
            }
            return _timeout;
        } set {
            _timeout = value;
        } }
        /// <summary>
        /// State becomes Canceled before the process ends so ReadError keeps it. Closing standard
        /// input and the main window asks the process to stop without killing it, and the 500 ms
        /// pause gives it time to exit.
        /// </summary>
        public void CancelProcessing() {
            var process = settingsWorker.Process;
            if(process != null) {
                process.Refresh();
                if(!process.HasExited) {
                    state = ProcessingState.Canceled;
                    process.StandardInput.Close();
                    process.CloseMainWindow();
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// WaitForExit returns after Timeout even if the process still runs, and ReadError then
        /// leaves the state open. Any exception sets Error, keeps an earlier message or takes the
        /// exception's, and is rethrown.
        /// </summary>
        public void Run() {
            try {
                state = null;
                var process = settingsWorker.StartProcess(_sourceFilePath, fileCandidate.FullName);
                process.WaitForExit((int)Timeout.TotalMilliseconds);
                ReadError();
            } catch(Exception ex) {
                state = ProcessingState.Error;
                if(String.IsNullOrEmpty(_errorMessageReturned)) {
                    _errorMessageReturned = ex.Message;
                }
                throw;
            }
        }
    }
}

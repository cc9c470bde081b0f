/*
 * Holds the settings for running an external executable over matching files and for reading its
 * output. SetExtensionsToProcess fills a case-insensitive regex list that IsMatch tests and
 * IsValid counts, and ProcessErrorMessage reduces the tool's raw output to an error text or null.
 * The mask and log name fall back to defaults when unset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;

using SelveNor.Settings;
using SelveNor.Windows;

namespace SelveNor {
    public class FileItemMetadataProcessorSettings {
        /// <summary>
        /// Placeholders checked by the ExecutableParametersMask setter: input and output are
        /// required in a custom mask, the log file marker is optional.
        /// </summary>
        public const string ArgumentMarkerInput = "%INPUT%";
        public const string ArgumentMarkerOutput = "%OUTPUT%";
        public const string ArgumentMarkerLogFile = "%LOGFILE%";

        private string outputLogFileName;
        private string executableParametersMask;
        
        /// <summary>
        /// Replaces the whole list. A null array leaves it empty, which makes IsValid false, and a
        /// pattern that fails to compile is traced and skipped while the rest are still added.
        /// </summary>
        public void SetExtensionsToProcess(string[] extensionRegexes) {
            processExtensions.Clear();
            if(extensionRegexes != null) {
                foreach(var extensionRegex in extensionRegexes) {
                    try {
                        processExtensions.Add(new Regex(extensionRegex, RegexOptions.IgnoreCase));
                    } catch(Exception ex) {
                        Utils.TraceError(String.Format("Unable to parse regular extension for extension: {0}", extensionRegex));
                        Utils.Trace(ex);
                    }
                }
            }
        }

        public string OutputErrorXPath { get; set; }
        public string OutputSuccessCaptureRegex { get; set; }
        public MetadataCleanFailureAction MetadataCleanFailureAction { get; set; }
        public string ErrorMessageMask { get; set; }
        public string OutputErrorCaptureRegex { get; set; }
        /// <summary>
        /// Runs up to three stages in turn. An XPath takes a node's text from XML output, then a
        /// success-regex match means no error, then an error regex narrows the text to its first
        /// match.
        /// </summary>
        public string ProcessErrorMessage(string errorMessageCandidate) {
            if(!String.IsNullOrEmpty(OutputErrorXPath)) {
                try {
                    var xdoc = new XmlDocument();
                    xdoc.LoadXml(errorMessageCandidate);
                    var node = xdoc.SelectSingleNode(OutputErrorXPath);
                    // A missing node gives null, which the blank check returns at once. Text that
                    // is not XML is left unchanged by the catch, and the regex stages still run on
                    // it.
                    errorMessageCandidate = node == null ? null : node.InnerText;
                } catch(Exception ex) {
                    Utils.TraceError(
                        String.Format(CultureInfo.CurrentCulture, "Unable to parse XML content:\r\n{0}", errorMessageCandidate));
                    Utils.Trace(ex);
                }
            }

            if(String.IsNullOrWhiteSpace(errorMessageCandidate)) {
                return errorMessageCandidate;
            }

            if(!String.IsNullOrWhiteSpace(OutputSuccessCaptureRegex)) {
                if(Regex.IsMatch(errorMessageCandidate, OutputSuccessCaptureRegex)) {
                    return null;
                }
            }

            // Only the first match counts. The pattern 'code \d+' on 'fail code 42 here' gives
            // 'code 42', and no match gives null.
            if(!string.IsNullOrEmpty(OutputErrorCaptureRegex)) {
                Match m = Regex.Match(errorMessageCandidate, OutputErrorCaptureRegex);
                if(m.Success) {
                    return m.Value;
                } else {
                    return null;
                }
            }

            return errorMessageCandidate;
        }

        public TempFolderWorker OutputFileHandler { get; set; }
        public string ExecutablePath { get; set; }
        public string OutputLogFileName {
            get { return string.IsNullOrEmpty(outputLogFileName) ? "output.log" : outputLogFileName; }
            set { outputLogFileName = value; }
        }

        public string ExecutableParametersMask {
            get {
                // When unset, this gives '%INPUT% %OUTPUT%'.
                return string.IsNullOrEmpty(executableParametersMask)
                    ? string.Join(" ", new[] {ArgumentMarkerInput, ArgumentMarkerOutput})
                    : executableParametersMask;
            }
            set {
                // A null or empty value gives the default mask; any other must hold both the
                // input and the output marker.
                if(!string.IsNullOrEmpty(value)) {
                    if(!value.Contains(ArgumentMarkerInput) ||
                        !value.Contains(ArgumentMarkerOutput))
                        throw new ArgumentException(
                            String.Format(CultureInfo.CurrentCulture,
                                "ExecutableParametersMask must contain format specifiers {0} for input file path and {1} for output file path; it also may contain {2} for log file path",
                                ArgumentMarkerInput, ArgumentMarkerOutput, ArgumentMarkerLogFile));
                }
                executableParametersMask = value;
            }
        }

        private readonly List<Regex> processExtensions = new List<Regex>();

        public TimeSpan DefaultTimeout { get; set; }

        public bool IsValid {
            get {
                // Requires at least one compiled pattern, an executable path and an output
                // handler.
                return processExtensions.Count > 0 && !string.IsNullOrEmpty(ExecutablePath) &&
                    OutputFileHandler != null;
            }
        }

        public long MaxFileSize { get; set; }

        /// <summary>
        /// Patterns are unanchored unless written so, so 'docx' matches both '.docx' and
        /// 'docx.bak'.
        /// </summary>
        public bool IsMatch(string extension) {
            if(processExtensions != null)
                foreach(var regex in processExtensions) {
                    if(regex.IsMatch(extension)) {
                        return true;
                    }
                }
            return false;
        }
    }
}

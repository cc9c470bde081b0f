/*
 * Starts the Windows agent and routes command-line arguments to an uploader service over WCF. Main
 * stores the bootstrapper in a static field that MainForm and UploaderService read, then calls
 * ProcessArgs; if a reachable service handled the request, the process ends there. Otherwise it
 * builds the main form, runs background initialization while pumping messages, and once the form
 * first shows, replays the arguments through ProcessArgs on a thread-pool thread.
 * ProcessArgsHelper sorts arguments into switches, files to upload and files for Outlook, and
 * ExecuteUpload sends them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceModel;
using System.Windows.Forms;
using Newtonsoft.Json;
using SelveNor.Wcf;
using SelveNor.Windows;

namespace SelveNor
{
    static class Program
    {
        /// <summary>
        /// Set in Main before any form exists; until then MainForm and UploaderService return null,
        /// and UploaderService.ShowInterface reports false.
        /// </summary>
        private static WindowsAgentStartupHelper currentProgramInstance = null;

        /// <summary>
        /// Calls to this method are removed at compile time unless DEBUGX is defined.
        /// </summary>
        [Conditional("DEBUGX")]
        private static void BreakIntoDebuggerOnStartup(string[] args)
        {
        }

        /// <summary>
        /// Returns true when this process has nothing more to do: the service was told to exit, the
        /// request was silent, or ShowInterface reported the form shown. Returns false when the
        /// service is unreachable or anything else fails, so Main starts its own UI.
        /// </summary>
        private static bool ProcessArgs(string[] args, bool treatEmptyParametersAsNonSilent)
        {
            bool needClose = false;
            bool processFinished = false;
            using (var wcfHelper = ClassFactory.Instance.CreatePolicy<WcfHelper>())
            {
                wcfHelper.UploaderFactory = ClassFactory.Instance.CreatePolicy<ConnectUploaderServiceFactory>();
                wcfHelper.RetryConnectAttempts = 0;
                try
                {
                    ProcessArgsHelper processArgs = new ProcessArgsHelper(wcfHelper);
                    // Only Main's first call passes true; on the replay, empty arguments leave
                    // SilentMode null, which counts as silent below.
                    if (treatEmptyParametersAsNonSilent && args.Length == 0)
                        processArgs.SilentMode = false;
                    else
                    {
                        // Null means undecided: /silent sets true, and ExecuteUpload sets false
                        // when files were queued.
                        processArgs.SilentMode = null;
                        foreach (string arg in args)
                        {
                            processArgs.ProcessArgument(arg);
                        }
                    }

                    // Runs before the exit check, so files given with /exit are still sent first.
                    processArgs.ExecuteUpload();

                    if (processArgs.IsExit)
                    {
                        wcfHelper.ExecuteAction(a => a.TerminateAgent());
                        // Stays true even if a later call throws and the catch clears needClose,
                        // so once TerminateAgent returns the method returns true.
                        processFinished = true;
                    }
                    else
                        wcfHelper.ExecuteAction(a => a.Ping());


                    // Null counts as silent: /silent or no queued files skip ShowInterface and set
                    // needClose true; files without /silent show the interface.
                    if (!(processArgs.SilentMode ?? true))
                    {
                        try
                        {
                            // ShowInterface is on IUploaderServiceUI, so the client is cast; its
                            // result, false without a live main form, becomes needClose.
                            wcfHelper.ExecuteAction(
                                cl =>
                                    needClose = ((IUploaderServiceUI)cl).ShowInterface());
                        }
                        catch (ObjectDisposedException)
                        {
                            // catch and ignore..
                        }
                    }
                    else
                        needClose = true;
                }
                catch (EndpointNotFoundException)
                {
                    // Expected error if server is not started.. no worries
                    needClose = false;
                }
                catch (Exception ex)
                {
                    // Other failures are traced and treated like an unreachable service.
                    Trace.TraceError(ex.ToString());
                    needClose = false;
                }
            }

            return needClose || processFinished;
        }

        [Conditional("DEBUGX")]
        private static void DebugShowConfigureDrop(string[] args)
        {
            UIContextHelper.Install();
            UiHelperWinFormBase.Register();
            List<string> files = new List<string>(Directory.EnumerateFiles("c:\\"));
            CoreLogic.Instance.SettingsProviderFile.CurrentSettings.BlockedExtensionsArray = new string[] {
                Path.GetExtension(files[0]).TrimStart('.')
            };
            frmConfigureDrop.Create(files.ToArray(), default(SessionInfo)).ShowDialog();
        }


        internal static Form MainForm { get { return currentProgramInstance?.MainForm; } }
        internal static UploaderService UploaderService { get { return currentProgramInstance?.UploaderService; } }

        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                // Array.IndexOf uses string equality, so only an exact, case-sensitive /debug
                // turns tracing on.
                bool debugTrace = args != null && Array.IndexOf(args, "/debug") >= 0;
                using (WindowsAgentStartupHelper startupHelper = WindowsAgentStartupHelper.RunBootstrapper())
                {
                    currentProgramInstance = startupHelper;
                    if (debugTrace)
                        RunInitializationTask(startupHelper.StartTracing);
                    startupHelper.RequestedStartupScreen = Utils.FindArg(args, "/config");
                    // Returning here still disposes the startup helper and runs the finally block;
                    // no main form is created.
                    if (ProcessArgs(args, true))
                        return;
                    Application.EnableVisualStyles();
                    using (var mainForm = new frmViewOperations())
                    {
                        // Set early so Program.MainForm, used by UploaderService.ShowInterface,
                        // resolves to this form.
                        startupHelper.MainForm = mainForm;
                        mainForm.InitializeHandle();
                        UIContextHelper.Install();
                        UiHelperWinFormBase.Register();
                        Utils.EnvironmentInfo = new EnvironmentInfo(mainForm, Utils.FindArg(args, "/verbose"));
                        // Blocks until initialization finishes while pumping messages; a fault,
                        // cancellation or timeout throws to the catch below, which shows the
                        // error.
                        RunInitializationTask(startupHelper.InitializeOnBackgroundThread);
                        // The replay runs on a thread-pool thread, off the UI thread; with the
                        // flag false, empty arguments make no ShowInterface call, and the result
                        // is ignored.
                        startupHelper.NotifyWhenFirstShown = delegate
                        {
                            ThreadPool.QueueUserWorkItem(obj =>
                            {
                                ProcessArgs((string[])obj, false);
                            }, args);
                        };

                        startupHelper.LaunchMainForm(mainForm, 
                            Utils.FindArg(args, "/show"));
                    }
                }
            }
            catch (Exception ex)
            {
                // Ensure that the real exception is visible
                FormUtils.ShowEx(new InvalidOperationException(Utils.Format(AgentStrings.UnableToStart, ex.ToString()), ex));
            }
            finally
            {
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Polls the task's status on the calling thread, calling Application.DoEvents between
        /// checks so the UI keeps processing messages. Cancellation throws TaskCanceledException, a
        /// fault rethrows the task's AggregateException, completion ends the loop, and any other
        /// status past AgentInitializationTimeout throws TimeoutException while the task keeps
        /// running.
        /// </summary>
        private static void RunInitializationTask(Action initializationAction)
        {
            Task initializationTask = Task.Factory.StartNew(initializationAction);
            Stopwatch st = new Stopwatch();
            st.Start();
            bool initializationFinished = false;
            while (!initializationFinished)
            {
                switch (initializationTask.Status)
                {
                    case TaskStatus.Canceled:
                        throw new TaskCanceledException();
                    case TaskStatus.Faulted:
                        throw (Exception)initializationTask.Exception ?? new InvalidOperationException();
                    case TaskStatus.RanToCompletion:
                        initializationFinished = true;
                        break;
                    default:
                        if (st.Elapsed >= Properties.Settings.Default.AgentInitializationTimeout)
                            throw new TimeoutException();
                        Application.DoEvents();
                        break;
                }
            }
        }

        /// <summary>
        /// Handles arguments in order: switches start with '/', anything else goes by the current
        /// mode. /open covers only the next argument, then mode returns to File; /outlookSend stays
        /// until another mode switch. Example: "/open a.x b.y" opens a.x and queues b.y for upload.
        /// </summary>
        private class ProcessArgsHelper
        {
            private enum ArgProcessMode
            {
                None,
                File,
                Open,
                OutlookSend
            }

            public bool? SilentMode { get; set; }
            public bool IsExit { get; set; }
            /// <summary>
            /// Bare arguments are upload files until a mode switch appears.
            /// </summary>
            private ArgProcessMode mode = ArgProcessMode.File;
            private bool doZip;
            private readonly List<FileSourceInfo> toUpload = new List<FileSourceInfo>();
            private readonly List<string> toOutlook = new List<string>();
            private readonly WcfHelper _wcfHelper;

            public ProcessArgsHelper(WcfHelper wcfHelper)
            {
                _wcfHelper = wcfHelper;
            }

            public void ProcessArgument(string arg)
            {
                if (string.IsNullOrEmpty(arg))
                    return;
                if (arg[0] == '/')
                {
                    // Matching is exact and case-sensitive; unknown switches and a lone '/' are
                    // ignored.
                    switch (arg.Substring(1))
                    {
                        case "silent":
                            SilentMode = true;
                            break;
                        case "zip":
                            doZip = true;
                            break;
                        case "open":
                            mode = ArgProcessMode.Open;
                            break;
                        case "outlookSend":
                            mode = ArgProcessMode.OutlookSend;
                            break;
                        case "exit":
                        case "exit:all":
                            IsExit = true;
                            break;
                    }

                    return;
                }

                switch (mode)
                {
                    case ArgProcessMode.Open:
                        // Started without waiting, and given the argument as typed rather than as
                        // a full path.
                        ThreadPool.QueueUserWorkItem(a => new SelveNorFileExtensionHandler().ExecuteOpen((string)a), arg);
                        mode = ArgProcessMode.File;
                        break;
                    case ArgProcessMode.File:
                        // A relative name is made full here, else the running agent (another folder) reads it from its own.
                        toUpload.Add(new FileSourceInfo(Path.GetFullPath(arg)));
                        break;
                    case ArgProcessMode.OutlookSend:
                        toOutlook.Add(Path.GetFullPath(arg)); // as above: Outlook's folder is not this one
                        break;
                }
            }

            private static Settings.SharedSettings Settings
            { get { return MigrationUtils.Instance.CurrentSettings; } }


            /// <summary>
            /// Returns true only when file links are allowed and the call did not throw; otherwise
            /// ExecuteUpload falls back to sending a message.
            /// </summary>
            private bool CreateFileLinks()
            {
                if (Settings.CanUseFileLinks)
                {
                    _wcfHelper.ExecuteAction(u =>
                    {
                        u.CreateFileLinkSession(toUpload.ToArray(), null);
                    });
                    return true;
                }
                return false;
            }

            private void ExecuteSendMessage()
            {
                // When messages are disabled or limited to the plugin, the queued files are not
                // sent and nothing is reported.
                if (!Settings.EnableOnlyPrivateMessageWithPlugin && Settings.EnableSendMessages)
                {
                    _wcfHelper.ExecuteAction(u =>
                    {
                        u.UploadAttachments(new SessionInfo
                        {
                            SessionId = Guid.NewGuid(),
                            ZipFiles = doZip
                        }, toUpload.ToArray(), null);
                    });
                }
            }

            private void LaunchSendThroughOutlookWcf()
            {
                object outlookObj = null;
                try
                {
                    using (var oh = new OutlookHelper())
                    {
                        // Where Outlook's COM object cannot be had (no COM, or a process of another name), starting
                        // it fails; the running Outlook's service is still called, and an Outlook not running fails there.
                        Utils.ExecuteAndLogError(oh.EnsureOutlookRunning);
                        using (var outlookWcf = new ConnectServiceFactory<IOutlookHostService>(
                            new DefaultWcfUploaderConnectionParameters("OutlookHostService", Settings)))
                        {
                            outlookWcf.CreateService().DisplaySendFiles(toOutlook.ToArray());
                        }
                    }
                }
                finally
                {
                    WindowsUtilities.SafeReleaseComObject(outlookObj);
                }
            }

            /// <summary>
            /// File links are tried first, a message only if they were not used; each step goes
            /// through ExecuteAndLogError, so failures are logged and never stop the Outlook step.
            /// </summary>
            public void ExecuteUpload()
            {
                if (toUpload.Count > 0)
                {
                    bool uploaded = false;
                    Utils.ExecuteAndLogError(() => uploaded = CreateFileLinks());
                    if (!uploaded)
                    {
                        Utils.ExecuteAndLogError(ExecuteSendMessage);
                    }

                    if (!SilentMode.HasValue)
                        SilentMode = false;
                }
                if (toOutlook.Count > 0)
                {
                    Utils.ExecuteAndLogError(LaunchSendThroughOutlookWcf);
                }
            }

        }

        /// <summary>
        /// Reports a standalone application, not an email client, using the main form's title and
        /// handle.
        /// </summary>
        private class EnvironmentInfo : IEnvironmentInformation
        {
            private readonly Form _f;
            private readonly bool _forceVerbose;
            private bool _verboseLoggingEnabled;

            public EnvironmentInfo(Form f, bool forceVerbose)
            {
                _f = f;
                _forceVerbose = forceVerbose;
            }

            public bool IsStandAloneApplication
            {
                get { return true; }
            }
            public bool VerboseLoggingEnabled
            {
                // /verbose keeps this true whatever the setter stores.
                get { return _forceVerbose || _verboseLoggingEnabled; }
                set { _verboseLoggingEnabled = value; }
            }
            public Version AppVersion
            { get { return GetType().Assembly.GetName().Version; } }
            public bool IsEmailClient { get { return false; } }
            public string EmailClientName
            {
                get { return null; }
            }
            public string EmailClientVersion
            {
                get { return null; }
            }
            public bool AllowInsecureHttps { get; set; }
            public string AppName { get { return _f?.Text; } }
            public IntPtr ActiveWindowHandle
            {
                get { return _f.Handle; }
            }
            public string AppVersionInformation
            { get { return null; } }
            public string HostApplicationOrPluginId { get { return "SelveNor.Windows.Agent"; } }
        }
    }
}

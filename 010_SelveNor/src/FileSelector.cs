/*
 * Lets the user pick files or a folder through Windows Forms dialogs, checks picks made in the
 * secure file dialog, and turns picked remote URIs into local temp files. A public SelectFiles
 * call queues a background refresh on the thread pool, builds a lazy sequence of dialogs (a
 * registered override for the configured mode first, then the default), and shows the first one
 * that does not throw. If settings allow, it stores the chosen folder under HKCU. The picked names
 * go to the injected FileInspector, which splits local paths from absolute non-file URIs and
 * downloads the URIs in parallel behind a modal wait dialog before the combined list is returned.
 * CompositeDialog offers the same try-in-order fallback packed into one dialog object.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Windows.Forms;
using SelveNor.Localization;
using SelveNor.Wcf;
using Microsoft.Win32;

namespace SelveNor
{
    [ComVisible(false)]
    public class FileSelector : Component
    {
        /// <summary>
        /// Only this dialog has the FileOk handler attached, so only picks made through it are
        /// checked for blocked extensions, existence, size and emptiness.
        /// </summary>
        private OpenFileDialog openFileDialogSecure;
        /// <summary>
        /// Shared by all instances; supplies the dialog titles and filters read in
        /// ApplyResourcesInner.
        /// </summary>
        private static readonly ILocalization resourceLocalization = LocalizationFactory.Instance.GetLocalization(typeof(SelveNor.Properties.Resources));

        /// <summary>
        /// InitializeComponent must run first, because ApplyResources writes titles and filters
        /// onto the dialog objects it creates.
        /// </summary>
        public FileSelector()
        {
            InitializeComponent();
            ApplyResources();
        }

        /// <summary>
        /// Both file dialogs allow multiple selection and skip the built-in existence check; for
        /// the secure dialog, openFileDialog1_FileOk does that check itself so it can skip listed
        /// paths.
        /// </summary>
        private void InitializeComponent()
        {
            this.openFileDialogSecure = new OpenFileDialog();
            this.folderBrowserDialog1 = new FolderBrowserDialog();
            this.openFileDialogUIIntercept = new OpenFileDialog();
            // 
            // openFileDialogSecure
            // 
            this.openFileDialogSecure.CheckFileExists = false;
            this.openFileDialogSecure.Multiselect = true;
            this.openFileDialogSecure.FileOk += new System.ComponentModel.CancelEventHandler(this.openFileDialog1_FileOk);
            // 
            // openFileDialogUIIntercept
            // 
            this.openFileDialogUIIntercept.CheckFileExists = false;
            this.openFileDialogUIIntercept.Multiselect = true;
        }

        /// <summary>
        /// Does nothing while ClassFactory has no instance, so the dialogs keep their default
        /// titles and filters until this is called again after a factory exists.
        /// </summary>
        public void ApplyResources()
        {
            if (ClassFactory.HasInstance)
            {
                ApplyResourcesInner();
            }
        }

        private void ApplyResourcesInner()
        {
            // Buildup comes first in the list, ahead of the dialog text. Every title and filter
            // passes through ApplyBranding of the current settings. Both dialogs share the same
            // filter resource, but the secure dialog's title comes from a message constant and the
            // intercept dialog's title from a resource.
            Utils.ExecuteAndLogError
                (
                    () => ClassFactory.Instance.Buildup(this, false),
                    () => openFileDialogSecure.Title = MigrationUtils.Instance.CurrentSettings.ApplyBranding(Utils.Messages.SELECT_FILE),
                    () => openFileDialogSecure.Filter = MigrationUtils.Instance.CurrentSettings.ApplyBranding(resourceLocalization.GetString("openFileDialogReplaceOpenFilter")),
                    () => openFileDialogUIIntercept.Title = MigrationUtils.Instance.CurrentSettings.ApplyBranding(resourceLocalization.GetString("openFileDialogReplaceOpenTitle")),
                    () => openFileDialogUIIntercept.Filter = MigrationUtils.Instance.CurrentSettings.ApplyBranding(resourceLocalization.GetString("openFileDialogReplaceOpenFilter"))                    
                );
        }

        /// <summary>
        /// Runs when the user confirms the secure dialog and checks each picked name in order. The
        /// first failure sets e.Cancel, which keeps the dialog open, shows one message and stops
        /// the loop. Any exception is swallowed, leaving e.Cancel as it was at that moment.
        /// </summary>
        void openFileDialog1_FileOk(object sender, CancelEventArgs e)
        {
            try
            {
                var settings = MigrationUtils.Instance.CurrentSettings;
                var extensions = settings.BlockedExtensionsArray;
                var doNotCheckPaths = settings.DoNotCheckPaths;
                foreach (var filename in openFileDialogSecure.FileNames)
                {
                    // Only the last extension counts and the dot is dropped: "a.tar.gz" gives
                    // "gz", and "notes." gives an empty string, which skips the blocked-extension
                    // test.
                    var extension = Path.GetExtension(filename).TrimStart('.');
                    if (extensions != null && !string.IsNullOrEmpty(extension))
                    {
                        // The comparison ignores case, so a blocked "EXE" also matches
                        // "setup.exe". This test runs even for paths listed in DoNotCheckPaths.
                        var match = Array.Find(extensions, ext => string.Equals(ext, extension, StringComparison.CurrentCultureIgnoreCase));
                        if (match != null)
                        {
                            e.Cancel = true;
                            BasicFormUtils.ShowWarning(Utils.Format(Utils.Messages.ProhibitedExtensionWarning, extension, string.Join(";", extensions)));
                            break;
                        }
                    }
                    // A path is exempt when it starts with any listed prefix, ignoring case; a
                    // plain prefix test, so "C:\Data" also exempts "C:\DataOld\x.txt".
                    if (doNotCheckPaths == null || !doNotCheckPaths.Any(p => filename.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                    {
                        var fi = new FileInfo(filename);

                        if (!fi.Exists)
                        {
                            e.Cancel = true;
                            FormUtils.ShowEx(null, Utils.Format(Utils.Messages.FileDoesNotExists, filename));
                            break;
                        }

                        // A limit of zero or less turns the size check off. For example, with a
                        // 10,485,760-byte limit, a 15,728,640-byte file fails, and the message
                        // reports 15 from integer division by 1024 twice.
                        if (settings.MaxFileSizeInBytes > 0 && fi.Length > settings.MaxFileSizeInBytes)
                        {
                            e.Cancel = true;
                            FormUtils.ShowEx(null, Utils.Format(Utils.Messages.MaximumFileSizeExceeded, settings.MaxMbSize, fi.Name, fi.Length / 1024 / 1024));
                            break;
                        }

                        // Zero-length files are refused only after they pass the existence and
                        // size checks.
                        if (fi.Length == 0)
                        {
                            e.Cancel = true;
                            FormUtils.ShowEx(null, Messages.Error_CannotUploadEmptyFiles + Environment.NewLine + fi.Name);
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Settings provider.
        /// </summary>
        [DependencyInjection]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public SelveNor.Settings.ISettingsProvider Settings { get; set; }

        /// <summary>
        /// Runs on a thread-pool thread. The static flag makes a call return at once while another
        /// refresh from this class is still inside the body. The argument is the wrapped window
        /// from RunRefreshInfo, cast back to NativeWindowInfo and unwrapped as the owner for the
        /// login step.
        /// </summary>
        private static void RefreshInfo(object par)
        {
            if (isInRefreshInfo)
                return;
            isInRefreshInfo = true;
            var wndInfo = par as NativeWindowInfo;
            FormUtils.ExecuteAndShowError
            (
                () => MigrationUtils.Instance.ExecuteActionWithLogin
                (
                    () => MigrationUtils.Instance.ExecuteActionOnUploaderService(s => s.RefreshInfo()),
                    wndInfo.Unwrap(),
                    true
                ),
                null
            );
            // Reset after ExecuteAndShowError returns, so that later refresh calls are accepted
            // again.
            isInRefreshInfo = false;
        }

        /// <summary>
        /// Expands environment references in the configured folder and returns null when the folder
        /// does not exist or the check throws. An empty or null setting is returned unchanged, and
        /// callers treat both as "no folder".
        /// </summary>
        private static string GetDefaultBrowseFilesFolder()
        {
            string defaultFilesFolder = MigrationUtils.Instance.CurrentSettings.DefaultBrowseFilesFolder;
            if (!string.IsNullOrEmpty(defaultFilesFolder))
            {
                defaultFilesFolder = SelveNor.Settings.SettingsProviderFile.ResolveEnvironmentalPath(defaultFilesFolder);
                try
                {
                    if (!Directory.Exists(defaultFilesFolder))
                    {
                        defaultFilesFolder = null;
                    }
                }
                catch
                {
                    defaultFilesFolder = null;
                }
            }
            return defaultFilesFolder;
        }

        /// <summary>
        /// A policy value of 0 (also the default when unset) does nothing. Any other value queues a
        /// refresh owned by the active window. A value of 2 also opens or creates the HKCU key and,
        /// only when its stored RefreshSettingsOnStartup converts to 2, rewrites it to 0.
        /// </summary>
        public static void RunRefreshInfoOnPolicy()
        {
            int setting = SelveNor.Settings.SettingsHelper.GetIntPolicySetting(MigrationUtils.Instance.CurrentSettings.Settings, "RefreshSettingsOnStartup").GetValueOrDefault(0);
            if (setting != 0)
            {
                RunRefreshInfo(new Win32Window(Utils.EnvironmentInfo.ActiveWindowHandle));
            }
            if (setting == 2)
            {
                using (RegistryKey masterKey = Registry.CurrentUser.OpenSubKey(@"Software\SelveNor\SFT", true) ?? Registry.CurrentUser.CreateSubKey(@"Software\SelveNor\SFT"))
                {
                    if (masterKey != null)
                    {
                        try
                        {
                            object value = masterKey.GetValue("RefreshSettingsOnStartup");
                            // Convert.ToInt32 of a missing value (null) gives 0, so an absent
                            // entry is left alone. A value that cannot be converted throws and is
                            // shown by the catch.
                            if (Convert.ToInt32(value, CultureInfo.InvariantCulture) == 2)
                            {
                                masterKey.SetValue("RefreshSettingsOnStartup", 0);
                            }
                        }
                        catch (Exception ex)
                        {
                            FormUtils.ShowEx(ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns at once; the refresh runs later on the pool with the window wrapped, and
        /// RefreshInfo unwraps it.
        /// </summary>
        public static void RunRefreshInfo(IWin32Window window)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(RefreshInfo), window.Wrap());
        }

        /// <summary>
        /// Select one or more files using OpenFileDialog
        /// </summary>
        /// <param name="parentWindow">Parent window</param>
        public string[] SelectFiles(OpenFileDialog fileDialog, IWin32Window parentWindow)
        {
            // Uses the caller's dialog as the fallback after any configured override. Unlike the
            // other public overload, it queues no refresh.
            return SelectFiles(TryOpenFileDialogs(fileDialog), parentWindow);
        }

        /// <summary>
        /// Maps an OverrideAttachFileDialog setting value to a dialog tried before the default.
        /// Mode 1 is preset, and other values have no override unless registered.
        /// </summary>
        private readonly static Dictionary<int, IFileDialogWithInitialFolder> overrideDialogs = new Dictionary<int, IFileDialogWithInitialFolder>
        {
            { 1, new OpenFileInWordDialog() }
        };

        /// <summary>
        /// Adds or replaces the dialog for a mode. Registering null keeps the key but makes
        /// TryOpenFileDialogs skip it.
        /// </summary>
        public static void RegisterOpenFileDialog(int mode, IFileDialogWithInitialFolder overrideDialog)
        {
            overrideDialogs[mode] = overrideDialog;
        }

        /// <summary>
        /// An iterator, so the setting is read and the default wrapper is built only when
        /// SelectFiles starts enumerating. It yields at most two dialogs: the override for the
        /// current mode, if one is registered and non-null, then the wrapped source dialog.
        /// </summary>
        private static IEnumerable<IFileDialogWithInitialFolder> TryOpenFileDialogs(OpenFileDialog sourceDialog)
        {
            OpenFileDialogWithInitialFolder defaultDialog = new OpenFileDialogWithInitialFolder(sourceDialog);

            int overrideAttachFileDialog = MigrationUtils.Instance.CurrentSettings.OverrideAttachFileDialog;
            if (overrideDialogs.ContainsKey(overrideAttachFileDialog))
            {
                var overrideDialog = overrideDialogs[overrideAttachFileDialog];
                if (overrideDialog != null)
                {
                    yield return overrideDialog;
                }
            }

            yield return defaultDialog;
        }

        private interface ILastSelectedFolderProvider
        {
            string LastSelectedFileFolder { get; set; }
        }

        private class LastSelectedFolderProvider : ILastSelectedFolderProvider
        {
            private const string RelRegKeyPath = @"SelveNor\SFT";
            public const string RegKeyPath = @"Software\SelveNor\SFT";
            private const string LastSelectedFileFolderKey = "LastSelectedFileFolder";

            /// <summary>
            /// Holds only HKCU, flagged true, which is the flag SetPropertyValue requires before it
            /// writes.
            /// </summary>
            private static IEnumerable<KeyValuePair<RegistryKey, bool>> AllRootKeys
            {
                get
                {
                    yield return new KeyValuePair<RegistryKey, bool>(Registry.CurrentUser, true);
                }
            }

            /// <summary>
            /// Returns the first non-null value found under the Software\SelveNor\SFT path of any
            /// root, or null when the key or value is missing.
            /// </summary>
            private static object GetRegistryValue(string propertyName)
            {
                foreach (var p in AllRootKeys)
                {
                    using (var key = p.Key.OpenSubKey(RegKeyPath, false))
                    {
                        if (key != null)
                        {
                            var value = key.GetValue(propertyName);
                            if (value != null)
                            {
                                return value;
                            }
                        }
                    }
                }
                return null;
            }

            /// <summary>
            /// Opens the key for writing or creates it. A null value deletes the entry instead of
            /// storing it.
            /// </summary>
            private static void SetPropertyValue(string propertyName, object value)
            {
                foreach (var p in AllRootKeys)
                {
                    if (p.Value) //isCurrentUser
                    {
                        var hkcu = p.Key;
                        using (var key = hkcu.OpenSubKey(RegKeyPath, true) ?? hkcu.CreateSubKey(RegKeyPath))
                        {
                            if (value == null)
                            {
                                key.DeleteValue(propertyName);
                            }
                            else
                            {
                                key.SetValue(propertyName, value);
                            }
                        }
                    }
                }
            }

            public string LastSelectedFileFolder { get { return GetRegistryValue(LastSelectedFileFolderKey) as string; } set { SetPropertyValue(LastSelectedFileFolderKey, value); } }
        }


        /// <summary>
        /// Shows the dialogs in order until one returns without throwing. Cancel also ends the
        /// loop, so a later dialog is reached only when an earlier one throws. The starting folder
        /// is the remembered folder, if remembering is on and one is stored, otherwise the resolved
        /// default. On OK the folder the dialog reports is saved. If every dialog throws, or the
        /// user cancels, the result is an empty array.
        /// </summary>
        private string[] SelectFiles(IEnumerable<IFileDialogWithInitialFolder> fileDialogs, IWin32Window parentWindow)
        {
            //remember the last folder
            var folderStore = (Settings?.CurrentSettings?.RememberLastBrowsedFolder == true) ? new LastSelectedFolderProvider() : null;
            string folder = folderStore?.LastSelectedFileFolder;
            if (string.IsNullOrEmpty(folder))
            {
                folder = GetDefaultBrowseFilesFolder();
            }

            string[] fileNames = null;
            foreach (var dialog in fileDialogs)
            {
                if (!string.IsNullOrEmpty(folder))
                {
                    // Left unset when no folder is known, so the dialog keeps whatever starting
                    // folder it already had.
                    dialog.InitialFolder = folder;
                }

                try
                {
                    if (dialog.ShowDialog(parentWindow))
                    {
                        if (folderStore != null)
                        {
                            // For file dialogs this is the folder of the first picked file; for
                            // the folder browser it is the picked folder itself.
                            folderStore.LastSelectedFileFolder = dialog.InitialFolder;
                        }
                        fileNames = dialog.SelectedFiles;
                    }
                    break;
                }
                catch (Exception ex)
                {
                    Utils.Trace(ex);
                }
            }

            if (fileNames != null)
            {
                // Clearing first keeps names from an earlier selection out of this result.
                FileInspector.Clear();
                foreach (var file in fileNames)
                {
                    FileInspector.Add(file);
                }

                if (FileInspector.NeedsDownload)
                {
                    var tasks = new List<System.Threading.Tasks.Task>();
                    // One task per queued URI. Each task dequeues whichever URI is next, so the
                    // tasks do not own particular entries.
                    for (int i = 0; i < FileInspector.DownloadCount; i++)
                    {
                        tasks.Add(System.Threading.Tasks.Task.Run(() => FileInspector.RunDownloadOneAsync()));
                    }

                    var allTasks = System.Threading.Tasks.Task.WhenAll(tasks);

                    using (var waitDialog = BasicFormUtils.CreateWaitDialog())
                    {
                        // The modal wait dialog blocks this thread until all downloads finish and
                        // offers no cancel.
                        waitDialog.SetCompleted(new TaskWaitNonCancellable(allTasks));
                        waitDialog.ShowDialog(parentWindow);
                    }
                    // Local paths come first in their picked order, followed by the downloaded
                    // temp paths in the order their downloads completed. For example, a local
                    // "C:\a.txt" plus a web URI ending in "b.pdf" gives the local path, then the
                    // temp path of b.pdf.
                    fileNames = FileInspector.LocalFiles();
                }
            }

            return fileNames ?? new string[0];
        }

        /// <summary>
        /// Queues a background refresh before showing anything. Folder mode uses only the folder
        /// browser, with no override or fallback. In file mode substituteOriginalDialog picks the
        /// intercept dialog, which has no FileOk checks, instead of the secure one.
        /// </summary>
        public string[] SelectFiles(Boolean isFolder, IWin32Window parentWindow, bool substituteOriginalDialog)
        {
            RunRefreshInfo(parentWindow);

            var dialog = isFolder
                ? AsEnumerable<IFileDialogWithInitialFolder>(new BrowseFolderDialogWithInitialFolder(folderBrowserDialog1))
                : TryOpenFileDialogs(substituteOriginalDialog ? openFileDialogUIIntercept : openFileDialogSecure);
            return SelectFiles(dialog, parentWindow);
        }

        private static IEnumerable<T> AsEnumerable<T>(T value)
        {
            yield return value;
        }

        /// <summary>
        /// Adapts FolderBrowserDialog so that the starting folder and the result are both its
        /// SelectedPath. The selection is reported as a single-element array.
        /// </summary>
        private class BrowseFolderDialogWithInitialFolder : IFileDialogWithInitialFolder
        {
            private readonly FolderBrowserDialog _dialog;
            public BrowseFolderDialogWithInitialFolder(FolderBrowserDialog dialog)
            {
                _dialog = dialog;
            }

            public string InitialFolder { get { return _dialog.SelectedPath; } set { _dialog.SelectedPath = value; } }

            public bool ShowDialog(IWin32Window owner)
            {
                return _dialog.ShowDialog(owner) == System.Windows.Forms.DialogResult.OK;
            }

            public string[] SelectedFiles
            {
                get
                {
                    return new[] { _dialog.SelectedPath };
                }
            }
        }

        private class OpenFileDialogWithInitialFolder : IFileDialogWithInitialFolder
        {
            private readonly OpenFileDialog _dialog;
            public OpenFileDialogWithInitialFolder(OpenFileDialog dialog)
            {
                _dialog = dialog;
            }

            public string[] SelectedFiles { get { return _dialog.FileNames; } }

            /// <summary>
            /// After a selection, reports the directory of the first picked file, for example
            /// "C:\Docs" for "C:\Docs\a.txt". Before a selection, or if that path cannot be parsed,
            /// it falls back to InitialDirectory.
            /// </summary>
            public string InitialFolder
            {
                get
                {
                    if (!string.IsNullOrEmpty(_dialog.FileName))
                    {
                        try
                        {
                            var dir = System.IO.Path.GetDirectoryName(_dialog.FileName);
                            if (!string.IsNullOrEmpty(dir))
                            {
                                return dir;
                            }
                        }
                        catch
                        { }
                    }
                    return _dialog.InitialDirectory;
                }
                set { _dialog.InitialDirectory = value; }
            }

            public bool ShowDialog(IWin32Window owner)
            {
                return _dialog.ShowDialog(owner) == DialogResult.OK;
            }
        }

        private FolderBrowserDialog folderBrowserDialog1;
        /// <summary>
        /// Static, so it is shared by every FileSelector and read by RefreshInfo on pool threads.
        /// </summary>
        private static bool isInRefreshInfo = false;
        private OpenFileDialog openFileDialogUIIntercept;

        /// <summary>
        /// FileInspector service dependency injection.
        /// </summary>
        [DependencyInjection]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public FileInspector FileInspector { get; set; }
    }

    /// <summary>
    /// Sorts picked names into local paths and absolute URIs that are neither file nor UNC. Each
    /// queued URI is then downloaded into a temp file, whose path joins the local list. It is meant
    /// to be used in the order Clear, Add for each name, RunDownloadOneAsync once per queued URI,
    /// then LocalFiles.
    /// </summary>
    public class FileInspector
    {
        [DependencyInjection]
        public SelveNor.Windows.TempFolderWorker FolderWorker { get; set; }

        [DependencyInjection]
        public SelveNor.Services.IFileDownloader FileDownloader { get; set; }

        private readonly List<string> files = new List<string>();
        /// <summary>
        /// Replaced rather than emptied by Clear; concurrent dequeues by the download tasks are
        /// what the ConcurrentQueue is there for.
        /// </summary>
        private ConcurrentQueue<Uri> toDownload = new ConcurrentQueue<Uri>();

        public bool NeedsDownload => toDownload.Any();

        public string[] LocalFiles()
        {
            return files.ToArray();
        }

        public void Clear()
        {
            files.Clear();
            // A fresh queue drops any URIs left from an earlier selection.
            toDownload = new ConcurrentQueue<Uri>();
        }

        public void Add(string path)
        {
            // A drive path such as "C:\a.txt" parses as a file URI and a relative name does not
            // parse at all, so both stay local. Only absolute non-file URIs such as http are
            // queued.
            if (Uri.TryCreate(path, UriKind.Absolute, out Uri uri)
                && !uri.IsFile
                && !uri.IsUnc)
            {
                toDownload.Enqueue(uri);
            }
            else
            {
                files.Add(path);
            }
        }

        public int DownloadCount => toDownload.Count;

        /// <summary>
        /// Returns false when the queue is already empty. Otherwise it downloads the dequeued URI
        /// to a temp file named after the last segment of the URI path and records that path.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> RunDownloadOneAsync()
        {
            Uri uri;
            if (toDownload.TryDequeue(out uri))
            {
                var tempFolder = FolderWorker.GetFile(Path.GetFileName(uri.LocalPath)).File;

                var targetFilePath = tempFolder.FullName;
                await FileDownloader.DownloadFileAsync(uri, targetFilePath, false);
                // Several download tasks can reach this line at the same time, so the add to the
                // plain List<T> is locked.
                lock (files) { files.Add(targetFilePath); }
                return true;
            }
            return false;
        }

    }

    /// <summary>
    /// Combines several dialogs into one. The starting folder is written to all of them but read
    /// from the first, and showing tries them in order until one does not throw.
    /// </summary>
    public class CompositeDialog : IFileDialogWithInitialFolder
    {
        private readonly IFileDialogWithInitialFolder[] _sourceDialogs;
        /// <summary>
        /// Holds the dialog last attempted by ShowDialog; SelectedFiles is null until ShowDialog
        /// has been called.
        /// </summary>
        private IFileDialogWithInitialFolder selectedDialog;

        public CompositeDialog(params IFileDialogWithInitialFolder[] sourceDialogs)
        {
            _sourceDialogs = sourceDialogs;
        }

        public string InitialFolder
        {
            get
            {
                return _sourceDialogs[0].InitialFolder;
            }
            set
            {
                foreach (var d in _sourceDialogs)
                {
                    d.InitialFolder = value;
                }
            }
        }

        public string[] SelectedFiles
        {
            get { return selectedDialog?.SelectedFiles; }
        }

        /// <summary>
        /// An exception from any dialog but the last is traced and the next one is tried; the last
        /// dialog's exception is rethrown. With no source dialogs the loop is skipped and
        /// InvalidOperationException is thrown.
        /// </summary>
        public bool ShowDialog(System.Windows.Forms.IWin32Window owner)
        {
            var count = _sourceDialogs.Length;
            for (int i = 0; i < count; i++)
            {
                try
                {
                    selectedDialog = _sourceDialogs[i];
                    return selectedDialog.ShowDialog(owner);
                }
                catch (Exception ex)
                {
                    if (i == count - 1)
                        throw;
                    else
                        Utils.Trace(ex);
                }
            }
            throw new InvalidOperationException("Operation cannot be performed");
        }
    }
}

/*
 * Runs the client's dialogs on the UI thread and exposes them through a WCF service class: the
 * login and settings flow, file or folder picking, the attachment upload prompt and the URL
 * dialog. Public entry points pass their work to ExecuteOnForegroundThread, and the request-driven
 * ones first check the parent window with CheckValidApiKey. A static weak reference records the
 * config form currently open, so a second ShowLogin call brings that form to the front instead of
 * opening another one. TrackActiveConfigForm sets this reference on creation and clears it on
 * Dispose. Most service methods forward to MigrationUtils.Instance.UiHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Windows.Forms;
using Infragistics.Win;
using SelveNor.Fta;
using SelveNor.Settings;
using SelveNor.Wcf;
using static SelveNor.Utils;
using Application = System.Windows.Forms.Application;
using Control = System.Windows.Forms.Control;

namespace SelveNor
{
    public class UiHelperWinForm : UiHelperWinFormBase, IWinUiHelper
    {
        /// <summary>
        /// Set every time the login controller dialog is about to be shown; nothing here resets it.
        /// </summary>
        public static bool TrackLoginShown { get; set; }

        public ShowConfigResult ShowLogin(IWin32Window ownerWindow, ISettingsProvider settingsProvider, ShowLoginBehavior behavior,
            DisplayConfigRequest request, bool forceModal = false)
        {
            ShowConfigResult result = ShowConfigResult.ConfigNotChanged;

            // With no request, the call runs synchronously. When InSync is false, the returned
            // value reflects the dialog only if the lambda has finished by the time
            // ExecuteOnForegroundThread returns; otherwise it is still ConfigNotChanged.
            bool sync = request?.InSync ?? true;
            ExecuteOnForegroundThread(() =>
                {
                    result = ShowLoginInner(ownerWindow, settingsProvider, behavior, request, forceModal);
                }, sync);

            return result;
        }

        private static ShowConfigResult ShowLoginInner(IWin32Window ownerWindow, ISettingsProvider settingsProvider, ShowLoginBehavior behavior,
            DisplayConfigRequest request, bool forceModal)
        {
            ShowConfigResult result = ShowConfigResult.ConfigNotChanged;

            // if show login is being displayed, just bring it to front instead of showing a second login by accident
            Form dlgLogon = null;
            // A collected target and a disposed form are both treated as no open dialog.
            activeConfigForm?.TryGetTarget(out dlgLogon);
            if (dlgLogon != null && !dlgLogon.IsDisposed)
            {
                dlgLogon.Show();
                dlgLogon.BringToFront();
                return result;
            }

            bool configEverShown = false;
            // The loop repeats only when the options dialog returns Retry; every other path
            // returns.
            while (true)
            {
                // True when full authenticated connection info exists. ShowLoginIfDisconnected
                // then returns at once, ShowLoginOnly forces the login dialog, and any other
                // behavior shows frmOptions.
                bool showLogon = settingsProvider.CurrentSettings.HasFullConnectionInfoAndKeys(CheckCredentialsLevel.Authenticated);

                if (behavior == ShowLoginBehavior.ShowLoginIfDisconnected)
                {
                    if (showLogon)
                        return result;
                }
                else if (behavior == ShowLoginBehavior.ShowLoginOnly)
                {
                    showLogon = false;
                }

                if (showLogon)
                {
                    configEverShown = true;
                    switch (ShowLoginDialog<frmOptions, ISettingsProvider>(ownerWindow, settingsProvider, forceModal))
                    {
                        case DialogResult.OK:
                            return ShowConfigResult.ConfigChanged;
                        // Retry marks the config as changed and re-evaluates the connection state.
                        // If the connection info is no longer complete on the next pass, the login
                        // dialog follows.
                        case DialogResult.Retry:
                            result = ShowConfigResult.ConfigChanged;
                            continue;
                    }

                    return result;
                }

                // Only true when the options dialog was shown earlier in this same call.
                if (configEverShown && request != null)
                {
                    // hack to ensure automatic login window won't pop up on config
                    request.SuppressAutoLogOn = true;
                }

                TrackLoginShown = true;

                var controller = new LoginController(settingsProvider.CurrentSettings, request);
                // OK gives ConfigChanged; any other result keeps result, which is already
                // ConfigChanged if the options dialog returned Retry before.
                var loginResult = ShowLoginDialog<frmConfig, LoginController>(ownerWindow, controller, forceModal) == DialogResult.OK
                    ? ShowConfigResult.ConfigChanged
                    : result;

                return loginResult;
            }
        }

        private static bool CanUseControlHandle(Control c)
        {
            // A control can serve as owner only while it has a live handle, is not disposed and is
            // visible.
            return c != null && c.IsHandleCreated && !c.IsDisposed && c.Visible;
        }

        private static DialogResult ShowLoginDialog<T, TInit>(IWin32Window ownerWindow, TInit data, bool forceModal) where T : Form, IUiInit<TInit>
        {
            Control owner = ownerWindow as Control;
            // Both the control and its form must pass the check; a null owner fails because
            // FindForm is then null. Otherwise the dialog is shown without an owner.
            if (!CanUseControlHandle(owner) || !CanUseControlHandle(owner?.FindForm()))
                ownerWindow = null;

            // Track configdialog
            using (var tracker = new TrackActiveConfigForm<T>())
            {
                T frm = tracker.Form;
                // forceModal only makes the form TopMost here.
                if (forceModal)
                    frm.TopMost = true;

                // Initialize
                frm.Init(data);

                // Show login
                return frm.ShowCenteredDialog(ownerWindow);
            }
        }

        /// <summary>
        /// Holds only the most recently created tracked form, weakly, so this static field does not
        /// keep a form alive.
        /// </summary>
        private static WeakReference<Form> activeConfigForm;

        private sealed class TrackActiveConfigForm<T> : IDisposable where T : Form
        {
            private readonly T form;
            private readonly bool disposeForm;

            /// <summary>
            /// A form created through the factory is owned by the tracker and disposed with it; a
            /// form passed in is left to the caller.
            /// </summary>
            public TrackActiveConfigForm()
            :this(ClassFactory.Instance.CreatePolicy<T>())
            {
                disposeForm = true;
            }
            
            public TrackActiveConfigForm(T f)
            {
                form = f;
                activeConfigForm = new WeakReference<Form>(f);
            }

            public T Form => form;

            #region IDisposable Members

            public void Dispose()
            {
                Form active = null;
                activeConfigForm?.TryGetTarget(out active);
                // Cleared only if it still points at this form, so a registration made by a newer
                // tracker survives.
                if (ReferenceEquals(active, form))
                    activeConfigForm = null;

                if (disposeForm)
                    // ReSharper disable once SuspiciousTypeConversion.Global
                    ((IDisposable)form).Dispose();
            }

            #endregion
        }

        private static IEnumerable<FileSourceInfo> SelectFilesInFolder(ILocalFileProvider fileProvider, string folderPath, int maxFiles)
        {
            Func<ILocalFileInfo, FileSourceInfo> createFileSource = f => new FileSourceInfo(f);
            // Each folder contributes at most maxFiles files.
            return fileProvider.GetDirectory(folderPath).GetFiles(true, maxFiles).Select(createFileSource);
        }

        public SelveNor.Wcf.FileSourceInfo[] DisplayOpenFileDialog(SelveNor.Wcf.OpenFileDialogRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            // An invalid parent window gives null without showing a dialog.
            if (!CheckValidApiKey(request.ParentWindow)) return null;
            return ExecuteOnForegroundThread(() => DisplayOpenFileDialogInner(request));
        }

        private static FileSourceInfo[] DisplayOpenFileDialogInner(SelveNor.Wcf.OpenFileDialogRequest request)
        {
            using (var selector = ClassFactory.Instance.CreatePolicy<FileSelector>())
            {
                string[] selectedPaths = selector.SelectFiles(request.SelectFolders, UnwrapWcfWindowInfo(request.ParentWindow), request.SubstituteOriginalDialog);
                // A null selection falls through to return null.
                if (selectedPaths != null)
                {
                    if (request.SelectFolders)
                    {
                        // expand folders into their files, limited to the configured maximum
                        ILocalFileProvider fileProvider = ClassFactory.Instance.CreatePolicy<ILocalFileProvider>();
                        int maxFilesToDrop = selector.Settings.CurrentSettings.AgentMaxFilesToDrop;
                        // Example with a maximum of 100 and two folders of 80 files each: each
                        // folder yields its 80 files, SelectMany chains them, and Take keeps all
                        // 80 from the first folder and 20 from the second.
                        return selectedPaths
                            .SelectMany(path => SelectFilesInFolder(fileProvider, path, maxFilesToDrop))
                            .Take(maxFilesToDrop)
                            .ToArray();
                    }

                    // In file mode, each selected path becomes a source as it is, with no limit
                    // applied.
                    return selectedPaths.Select(path => new FileSourceInfo(path)).ToArray();
                }
            }

            return null;
        }

        public ManageAttachmentsResponse DisplayManageAttachments(ManageAttachmentsRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (!CheckValidApiKey(request.ParentWindow)) return null;
            return ExecuteOnForegroundThread(() => DisplayManageAttachmentsInner(request));
        }

        public void DisplayInjectUrl(InjectUrlRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (!CheckValidApiKey(request.ParentWindow)) return;
            ExecuteOnForegroundThread( ()=>DisplayInjectUrlInner(request));
        }

        private static object DisplayInjectUrlInner(InjectUrlRequest request)
        {
            IShowUrlDialog dlg = FormUtils.CreateShowUrlDialog();
            // Reads request.Exception.Message, so the request must carry a non-null exception.
            dlg.Init(request.Url, request.Exception.Message);

            Win32Window owner = UnwrapWcfWindowInfo(request.ParentWindow);
            dlg.Adjust(owner);
            dlg.Show(owner);
            // The dialog is returned as the delegate's value and is not disposed here.
            return dlg;
        }

        private static ManageAttachmentsResponse DisplayManageAttachmentsInner(ManageAttachmentsRequest request)
        {
            Win32Window owner = UnwrapWcfWindowInfo(request.ParentWindow);

            // Show actual dialog when we need to
            if (request.UnsecuredAttachments != null)
            {
                using (var dlg = new frmAskUploadAttachments())
                {
                    dlg.Init(request.UnsecuredAttachments, request.InitialUploadState, request.RequestSource);
                    if (request.ShowSettings)
                        dlg.ShowSettingsOnLoad();
                    if (request.RequestSource == AttachmentRequestSource.Service)
                    {
                        dlg.EnableCancelSend();
                    }
                    // Abort means cancel the send, and OK returns the delete and upload choices.
                    // Any other result falls through to null.
                    switch (dlg.ShowDialog(owner))
                    {
                        case DialogResult.Abort:
                            return new ManageAttachmentsResponse { CancelAction = true };
                        case DialogResult.OK:
                            return new ManageAttachmentsResponse { RemoveAttachments = dlg.DeleteAttachments(), UploadAttachments = dlg.UploadAttachments(), UploadAll = dlg.UploadAll };
                    }
                }
            }
            else
            {
                // Without unsecured attachments, only the settings are shown and null is returned.
                frmAskUploadAttachments.ShowSettings(owner);
            }

            return null;
        }
    }

    public class LogonUiHelper : ILogonUiHelper
    {
        private readonly IWinUiHelper uiHelper;

        public LogonUiHelper(IWinUiHelper helper)
        {
            uiHelper = helper;
        }

        public bool UiShowLogon(ISettingsProvider settingProvider, bool showSynchronous)
        {
            // Always passes forceModal true; returns true only when the flow reports
            // ConfigChanged.
            return uiHelper.ShowLogin(null, settingProvider, ShowLoginBehavior.ShowLoginIfDisconnected, new DisplayConfigRequest
            {
                InSync = showSynchronous
            }, true) == ShowConfigResult.ConfigChanged;
        }
    }

    [ServiceBehavior(
         ConcurrencyMode = ConcurrencyMode.Single, InstanceContextMode = InstanceContextMode.Single, UseSynchronizationContext = false)]
    public class UploaderServiceCommonWithUI : UploaderServiceCommonBase, IUploaderService, IUploaderServiceUI
    {
        public void TerminateAgent()
        {
            // Outside the stand-alone application this call does nothing.
            // Posted to the UI thread, as this class's other UI work, so the call returns and the exit reaches the
            // message loop from a WCF thread too. Posted once more: the loop of a modal dialog that
            // the exit closed (Mono's) takes the first quit for itself, and the main loop would go on.
            if (EnvironmentInfo.IsStandAloneApplication)
                UiHelperWinFormBase.ExecuteOnForegroundThread(() => { Application.Exit(); UiHelperWinFormBase.ExecuteOnForegroundThread(Application.Exit, false); }, false);
        }

        public FileSourceInfo[] DisplayOpenFileDialog(Wcf.OpenFileDialogRequest request)
        {
            return MigrationUtils.Instance.UiHelper.DisplayOpenFileDialog(request);
        }

        public Wcf.ManageAttachmentsResponse DisplayManageAttachments(Wcf.ManageAttachmentsRequest request)
        {
            return MigrationUtils.Instance.UiHelper.DisplayManageAttachments(request);
        }

        public void DisplayInjectUrl(InjectUrlRequest request)
        {
            MigrationUtils.Instance.UiHelper.DisplayInjectUrl(request);
        }

        public ResendFileInfo[] DisplaySelectFilesResend(SelectFilesResendRequest request)
        {
            return MigrationUtils.Instance.UiHelper.DisplaySelectFilesResend(request);
        }

        public CustomizeDialogResponse DisplayCustomizePreferences(CustomizeDialogRequest request)
        {
            return MigrationUtils.Instance.UiHelper.DisplayCustomizePreferences(request);
        }

        public void DisplayConfigDialog(NativeWindowInfo ownerWindow, DisplayConfigRequest request)
        {
            // The result is discarded; when logged in, the settings dialog is shown rather than
            // returning early.
            MigrationUtils.Instance.UiHelper.ShowLogin(ownerWindow.Unwrap(), MigrationUtils.Instance.SettingsProvider, ShowLoginBehavior.ShowSettingsWhenLoggedIn, request, true);
        }

        public string CreateFileRequest(FileRequestParameters fileRequestParameters, NativeWindowInfo ownerWindow)
        {
            // Assigned inside the async lambda. The value returned is whatever that lambda stored
            // by the time ExecuteTaskWithLogin returns, otherwise null.
            string url = null;

            // ReSharper disable once SuspiciousArgumentModifierUsage
            MigrationUtils.Instance.ExecuteTaskWithLogin(async () =>
            {
                // The uploader is disposed after the awaited request completes or throws.
                using (var uploaderCore = new Uploader(ClassFactory.Instance))
                {
                    var worker = new UploaderWorker(uploaderCore);
                    url = await worker.CreateFileRequestAsync(fileRequestParameters);
                }
            }, ownerWindow.Unwrap(), true);

            return url;
        }

        public void DisplayNotification(NativeWindowInfo parentWindow, NotificationIcon icon, string message)
        {
            // Any icon other than Warning or Error is shown as information.
            switch (icon)
            {
                case NotificationIcon.Warning:
                    MigrationUtils.Instance.UiHelper.NotificationHelper.UiShowWarning(parentWindow, message);
                    break;
                case NotificationIcon.Error:
                    MigrationUtils.Instance.UiHelper.NotificationHelper.UiNotifyError(parentWindow, message);
                    break;
                default:
                    MigrationUtils.Instance.UiHelper.NotificationHelper.UiNotifyInformation(parentWindow, message);
                    break;
            }
        }
    }
}

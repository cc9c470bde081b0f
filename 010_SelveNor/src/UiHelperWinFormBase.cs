/*
 * Connects WinForms dialogs and notifications to the UI thread through UIContextHelper. Register
 * and SetMainUIThread share the static _uiThread, and between them the synchronization context is
 * installed on the UI thread. EnsureSettings escalates from stored credentials to silent sign-in
 * to a login dialog. The dialog methods check settings or the API key, then run their forms
 * through ExecuteOnForegroundThread. That method blocks background callers until the UI thread
 * finishes.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SelveNor.Settings;
using SelveNor.Wcf;

using WindowsFormSynchronizationContext = System.Windows.Forms.WindowsFormsSynchronizationContext;

#endregion

namespace SelveNor
{
    public class UiHelperWinFormBase
    {
        /// <summary>
        /// Built on first read of NotificationHelper unless a caller assigned one through the
        /// setter.
        /// </summary>
        private IUiHelper uiHelper;
        /// <summary>
        /// Static, so it is shared by every instance and by the nested helper; it stays null until
        /// SetMainUIThread runs.
        /// </summary>
        private static System.Threading.Thread _uiThread;

        public IUiHelper NotificationHelper
        {
            get
            {
                if (uiHelper == null)
                    uiHelper = new UiHelperWithContext();
                return uiHelper;
            }
            set
            {
                uiHelper = value;
            }
        }

        /// <summary>
        /// The settings object read at the start is re-checked after each step: stored credentials,
        /// then silent auto sign-in, then a synchronous login dialog parented on the active window.
        /// </summary>
        public SharedSettings EnsureSettings()
        {
            var settingsProvider = MigrationUtils.Instance.SettingsProvider;
            var settings = settingsProvider.CurrentSettings;
            if (!settings.HasFullConnectionInfoAndKeys(CheckCredentialsLevel.Full))
            {
                MigrationUtils.Instance.AttemptAutoSignIn(false);

                if (!settings.HasFullConnectionInfoAndKeys(CheckCredentialsLevel.Full))
                {
                    var window = new Win32Window(Utils.EnvironmentInfo.ActiveWindowHandle);
                    var result = MigrationUtils.Instance.UiHelper.ShowLogin(window, settingsProvider, ShowLoginBehavior.ShowLoginIfDisconnected, DisplayConfigRequest.Synchronous, false);

                    if (!settings.HasFullConnectionInfoAndKeys(CheckCredentialsLevel.Full))
                    {
                        // A cancel in the login dialog gives a distinct exception; any other
                        // failure gives the localized please-login message.
                        if (result == ShowConfigResult.UserCanceled)
                            throw new UserCanceledException();
                        throw new TransparentException(Utils.LocalizeString(Utils.Messages.PleaseLogin));
                    }
                }
            }
            return settings;
        }

        /// <summary>
        /// The three string overloads do nothing when no UI context is installed; the message is
        /// passed as the callback state and cast back.
        /// </summary>
        class UiHelperWithContext : IUiHelper
        {
            public void SetMainUIThread(System.Threading.Thread thread)
            {
                _uiThread = thread;
                // The context is installed only when the announced thread itself makes this call;
                // from another thread only the field is recorded.
                if (_uiThread == System.Threading.Thread.CurrentThread)
                    RegisterSyncContext();
            }

            public void UiNotifyError(SelveNor.Wcf.NativeWindowInfo windowInfo, string message)
            {
                if (UIContextHelper.IsUiContextInitialized)
                    UIContextHelper.ExecuteOnUiThread(m => FormUtils.ShowEx(UiHelperWinExtensions.Unwrap(windowInfo), (string)m), message, true);
            }

            public void UiShowWarning(SelveNor.Wcf.NativeWindowInfo windowInfo, string message)
            {
                if (UIContextHelper.IsUiContextInitialized)
                    UIContextHelper.ExecuteOnUiThread(m => BasicFormUtils.ShowWarning(UiHelperWinExtensions.Unwrap(windowInfo), (string)m), message, true);
            }

            public void UiNotifyInformation(SelveNor.Wcf.NativeWindowInfo windowInfo, string message)
            {
                if (UIContextHelper.IsUiContextInitialized)
                    UIContextHelper.ExecuteOnUiThread(m => BasicFormUtils.ShowInformation(UiHelperWinExtensions.Unwrap(windowInfo), (string)m), message, true);
            }

            /// <summary>
            /// Unlike the string overloads, this one shows the error directly on the calling thread
            /// without checking the UI context.
            /// </summary>
            public void UiNotifyError(SelveNor.Wcf.NativeWindowInfo windowInfo, Exception ex)
            {
                FormUtils.ShowEx(UiHelperWinExtensions.Unwrap(windowInfo), ex);
            }
        }

        private static void RegisterSyncContext()
        {
            if (!UIContextHelper.IsUiContextInitialized)
                UIContextHelper.Install();
        }

        public static void Register()
        {
            // WindowsFormSynchronization autoInstall helps us catch any context it finds and is valid -
            // but only if the context is not already initialized
            WindowsFormSynchronizationContext.AutoInstall = true;

            // If we are starting in the UI thread, try to self-register. If not, we have a dependancy to UI thread,
            // waiting for IUiHelper.SetMainUIThread call to acknowledge the main UI thread
            if (!UIContextHelper.IsUiContextInitialized)
            {
                // A null _uiThread means no UI thread has been announced yet, so the current
                // thread is taken as the UI thread.
                if (_uiThread == null || _uiThread == System.Threading.Thread.CurrentThread)
                    RegisterSyncContext();
            }

            MigrationUtils.Instance.SettingsLoader.SetUiCulture();
            // The EnableShellIcons policy wins when set; when unset, shell icons are enabled only
            // in a 32-bit process.
            ShellIcon.EnableGetIcon = SettingsHelper.GetBoolPolicySetting(MigrationUtils.Instance.CurrentSettings, "EnableShellIcons") ?? !Environment.Is64BitProcess;
        }

        public static Win32Window UnwrapWcfWindowInfo(NativeWindowInfo windowInfo)
        {
            // Handles 0 and -1 count as no window, and a handle that no longer names a window
            // counts the same way. Both cases fall back to the foreground window; for example a
            // handle of -1 yields the foreground window.
            var handle = windowInfo?.Handle ?? 0;
            var wnd = IntPtr.Zero;
            var handleExists = false;
            if (handle != 0 && handle != -1)
            {
                wnd = new IntPtr(handle);
                handleExists = NativeMethods.IsWindow(wnd);
            }

            if (!handleExists)
                wnd = NativeMethods.GetForegroundWindow();

            return new Win32Window(wnd);
        }

        protected static bool CheckValidApiKey(NativeWindowInfo parentWindow)
        {
            // A true SkipPrecheckApiKey policy skips the server call entirely.
            if (SettingsHelper.GetBoolPolicySetting(MigrationUtils.Instance.CurrentSettings, "SkipPrecheckApiKey") ?? false)
                return true;

            var wnd = parentWindow.Unwrap();
            // If the refresh throws, ExecuteAndShowError shows the error and loginResult keeps
            // InvalidApiKey, so the check returns false.
            var loginResult = ActionWithLoginResult.InvalidApiKey;
            FormUtils.ExecuteAndShowError(() =>
            {
                loginResult = MigrationUtils.Instance.ExecuteActionWithLogin(() => MigrationUtils.Instance.ExecuteActionOnUploaderService(s => s.RefreshInfo()), wnd, true);
            }, wnd);
            return loginResult == ActionWithLoginResult.OK;
        }

        public ResendFileInfo[] DisplaySelectFilesResend(SelectFilesResendRequest request)
        {
            if (request is null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (!CheckValidApiKey(request.WindowInfo))
            {
                return null;
            }

            // Returns null when the key check fails or the user does not press OK.
            return ExecuteOnForegroundThread(() => DisplaySelectFilesResendInner(UnwrapWcfWindowInfo(request.WindowInfo), request.CurrentAttachments));
        }

        private static ResendFileInfo[] DisplaySelectFilesResendInner(Win32Window window, string[] currentAttachments)
        {
            using var form = new ShowExistingFilesForm();
            // Existing attachments are excluded by id only; no other field is set.
            form.SetExcludeFiles(currentAttachments.Select(a => new ResendFileInfo { AttachmentId = a }).ToArray());
            if (form.ShowDialog(window) is DialogResult.OK)
                return form.GetSelectedFiles();
            return null;
        }

        public CustomizeDialogResponse DisplayCustomizePreferences(CustomizeDialogRequest request)
        {
            // Failure is reported as Success false; an exception from EnsureSettings is traced
            // inside ExecuteOnForegroundThread and leaves this default.
            return ExecuteOnForegroundThread(new CustomizeDialogResponse { Success = false }, () => DisplayCustomizePreferencesInner(request));
        }

        private CustomizeDialogResponse DisplayCustomizePreferencesInner(CustomizeDialogRequest request)
        {
            var settings = EnsureSettings();
            if (settings is not null)
            {
                using var dlg = new frmCustomPreferences();
                dlg.NumberOfDownloads.SetEnabled(!settings.DisableSetDownloadCount);

                // A limit of zero or less means no maximum is applied; required expiration raises
                // the minimum to 1.
                if (settings.MaxExpirationDownloadCount > 0)
                    dlg.NumberOfDownloads.MaxValue = settings.MaxExpirationDownloadCount;
                if (settings.RequireExpirationDownload)
                    dlg.NumberOfDownloads.MinValue = 1;

                var downloadCount = request.Data.DownloadCount;
                if (downloadCount <= 0)
                    downloadCount = settings.DefaultExpirationDownloadCountResolved;
                // Clamped into range. Example: with min 1 and max 10, a request of 25 shows 10,
                // and a request of 0 takes the resolved default before clamping.
                dlg.NumberOfDownloads.Value = Math.Min(dlg.NumberOfDownloads.MaxValue, Math.Max(dlg.NumberOfDownloads.MinValue, downloadCount));

                var today = DateTime.Today;
                dlg.ExpirationDateSelector.MinValue = today.AddDays(1);
                // The earliest date is tomorrow, and an ExpiresInDays of 0 or less also selects
                // tomorrow.
                dlg.ExpirationDateSelector.SelectedDate = today.AddDays(Math.Max(1, request.Data.ExpiresInDays));
                dlg.ExpirationDateSelector.SetEnabled(settings.AllowChangeAttachmentDateExpiration);

                if (settings.MaxDateExpiration is not null)
                {
                    var maxValue = DateTime.Today.AddDays((double)settings.MaxDateExpiration);
                    // The maximum is raised to the selected date so the initial selection stays
                    // valid. Example: a policy of 7 days and a request of 30 gives a maximum of
                    // today plus 30.
                    if (maxValue < dlg.ExpirationDateSelector.SelectedDate)
                        maxValue = dlg.ExpirationDateSelector.SelectedDate;
                    dlg.ExpirationDateSelector.MaxValue = maxValue;
                }

                var senderHelper = new PopulateSelectorSender(dlg.SenderSelector, dlg.SenderLabel, null);
                senderHelper.Populate(settings, request.Data.Sender);

                if (!request.PreferredLocation.IsEmpty)
                {
                    var pt = new Point((int)request.PreferredLocation.X, (int)request.PreferredLocation.Y);
                    var workingArea = (Screen.FromPoint(pt) ?? Screen.PrimaryScreen).WorkingArea;
                    // Centers the dialog on the preferred point, clamped only to the left and top
                    // of that screen's working area. Example: point (100,50) and a 400x300 dialog
                    // give (-100,-100), which moves to the working area corner.
                    pt.X = Math.Max(workingArea.Left, pt.X - (dlg.Width / 2));
                    pt.Y = Math.Max(workingArea.Top, pt.Y - (dlg.Height / 2));
                    dlg.Location = pt;
                }

                var wnd = UnwrapWcfWindowInfo(request.ParentWindow);
                var loadingWnd = UnwrapWcfWindowInfo(request.LoadingWindow);
                var loadingHandle = request.LoadingWindow?.Handle ?? 0;
                // Matching handles show that UnwrapWcfWindowInfo did not fall back to the
                // foreground window, so only the real loading window is hidden.
                if (loadingHandle != 0 && loadingHandle != -1 && loadingWnd.Handle == new IntPtr(loadingHandle))
                {
                    NativeMethods.ShowWindow(loadingWnd.Handle, ShowState.SW_HIDE);
                }

                // Other sources keep the dialog's default focus.
                switch (request.Source)
                {
                    case CustomizePreferencesSource.PasteFiles:
                        dlg.NumberOfDownloads.Focus();
                        break;
                    case CustomizePreferencesSource.DragAndDrop:
                        dlg.ExpirationDateSelector.Focus();
                        break;
                }

                if (dlg.ShowDialog(wnd) == DialogResult.OK)
                {
                    // Days are measured from today and truncated by the cast; an empty download
                    // count becomes 0.
                    return new CustomizeDialogResponse { Data = new CustomizeDialogData { DownloadCount = dlg.NumberOfDownloads.Value.GetValueOrDefault(), ExpiresInDays = (int)dlg.ExpirationDateSelector.SelectedDate.Subtract(DateTime.Today).TotalDays, Sender = senderHelper.Sender }, Success = true };
                }
            }

            return new CustomizeDialogResponse { Success = false };
        }

        public static T ExecuteOnForegroundThread<T>(Func<T> action)
        {
            // default(T) is returned when the action throws or never runs.
            return ExecuteOnForegroundThread(default(T), action);
        }

        public static T ExecuteOnForegroundThread<T>(T defaultValue, Func<T> action)
        {
            var returnValue = defaultValue;
            // syncOnly is always true here, so generic callers never take the Post path and get a
            // result before returning.
            ExecuteOnForegroundThread(() => { returnValue = action(); }, true);
            return returnValue;
        }

        /// <summary>
        /// Three paths: Post without waiting when a context exists and syncOnly is false. A
        /// background thread with a context marshals the action and polls until it is done. A
        /// foreground thread runs it inline. A background thread with no context runs nothing.
        /// </summary>
        public static void ExecuteOnForegroundThread(Action action, bool syncOnly)
        {
            var actionCompleted = false;
            SendOrPostCallback callback = delegate
            {
                System.Diagnostics.Debug.Assert(UIContextHelper.IsUiThread == true);
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Utils.Trace(ex);
                }
                finally
                {
                    // Set in finally so the polling loop below also ends when the action throws.
                    actionCompleted = true;
                }
            };

            if (UIContextHelper.IsUiContextInitialized && !syncOnly)
            {
                // action may hold any dependancy, we must support that the parent thread may release it's lock just after this call,
                // hence Post. If Send is implemented, then it must be changed in places that may release sync lock (==end of thread)
                UIContextHelper.ExecuteOnUiThread(callback, null, false);
            }
            else
            {
                // If we are on background thread, we may use UI syncronization. If we are on UI thread do the action directly
                if (System.Threading.Thread.CurrentThread.IsBackground)
                {
                    if (UIContextHelper.IsUiContextInitialized)
                    {
                        // We must release all locks we have here - otherwise, there may be race conditions with
                        // the action in the main UI thread and the locks aquired by this inner thread
                        UIContextHelper.ExecuteOnUiThread(callback, null, true);
                        // Polls every 500 ms, so a background caller resumes on the first check
                        // after the UI thread sets the flag.
                        while (!actionCompleted)
                        {
                            System.Threading.Thread.Sleep(500);
                        }
                    }
                }
                else
                {
                    // A foreground thread is assumed to be the UI thread; the Debug.Assert in the
                    // callback checks that in debug builds.
                    callback(null);
                }
            }
        }
    }
}

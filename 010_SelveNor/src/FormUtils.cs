using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using SelveNor.Wcf;
using SelveNor.WinUI;

namespace SelveNor
{
    /// <summary>
    /// Form helpers of the WinForms library: error boxes for exceptions, running on the control's thread,
    /// placing and opening the library's dialogs. Message boxes and the wait dialog are in BasicFormUtils.
    /// </summary>
    public static class FormUtils
    {
        public static void FixDpi(this Control control)
        {
            WindowsFormUtilities.FixDpi(control);
        }

        /// <summary>
        /// The control's own resources, with this library's Properties.Resources as the assembly resources.
        /// </summary>
        public static ControlLocalizationHelper Localize(this Control control)
        {
            return WindowsFormUtilities.Localize(control, typeof(Properties.Resources));
        }

        public static void ShowEx(string message)
        {
            BasicFormUtils.ShowEx(message);
        }

        public static void ShowEx(IWin32Window window, string message)
        {
            BasicFormUtils.ShowEx(window, message);
        }

        public static void ShowEx(Exception ex)
        {
            ShowEx(null, ex);
        }

        /// <summary>
        /// Shows the message of the innermost error; a cancel by the user shows nothing.
        /// </summary>
        public static void ShowEx(IWin32Window window, Exception ex)
        {
            if (ex == null)
                throw new ArgumentNullException(nameof(ex));
            if (ex is AggregateException || ex is System.Reflection.TargetInvocationException)
                ex = ex.GetBaseException();
            Utils.Trace(ex);
            if (ex is UserCanceledException || ex is OperationCanceledException)
                return;
            BasicFormUtils.ShowEx(window, ex.Message);
        }

        /// <summary>
        /// Runs the action; an error it throws is shown to the user instead of passed on.
        /// </summary>
        public static void ExecuteAndShowError(Action action, IWin32Window window)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                ShowEx(window, ex);
            }
        }

        /// <summary>
        /// Runs the action on the control's thread: at once when called there, else posted to it. Nothing
        /// runs for a disposed control.
        /// </summary>
        public static void ExecuteOnUiThread(this Control control, Action action)
        {
            if (control.IsDisposed)
                return;
            if (control.IsHandleCreated && control.InvokeRequired)
                control.BeginInvoke(action);
            else
                action();
        }

        /// <summary>
        /// Runs the action on a pool thread; its error is shown over the control.
        /// </summary>
        public static void ExecuteInBackground(this Control control, Action action)
        {
            Task.Run(action).ContinueWith(t => ShowEx(control, t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Stops painting the control until the returned object is disposed, then repaints it.
        /// </summary>
        public static IDisposable SuspendRedraw(this Control control)
        {
            return new RedrawSuspension(control);
        }

        private sealed class RedrawSuspension : IDisposable
        {
            private readonly Control control;

            public RedrawSuspension(Control control)
            {
                this.control = control;
                NativeMethods.SetRedraw(control.Handle, false);
            }

            public void Dispose()
            {
                if (control.IsDisposed)
                    return;
                NativeMethods.SetRedraw(control.Handle, true);
                control.Invalidate(true);
            }
        }

        /// <summary>
        /// Shows the dialog centred over its owner, or over the screen when it has none.
        /// </summary>
        public static DialogResult ShowCenteredDialog(this Form form, IWin32Window owner)
        {
            form.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
            return form.ShowDialog(owner);
        }

        /// <summary>
        /// Places the form in the bottom right corner of the primary screen's working area (beside the
        /// notification area).
        /// </summary>
        public static void SetBottomRightLocation(Form form)
        {
            var area = Screen.PrimaryScreen.WorkingArea;
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(area.Right - form.Width, area.Bottom - form.Height);
        }

        /// <summary>
        /// Hands the filter options to the control of the host, if it takes them.
        /// </summary>
        public static void SetOptions(IUIHost host, UploadFilterOptions options)
        {
            if (host?.OptionHost is IUIOptions<UploadFilterOptions> optionHost)
                optionHost.SetOptions(options);
        }

        public static IShowUrlDialog CreateShowUrlDialog()
        {
            return new frmShowUrl();
        }

        /// <summary>
        /// Opens the file link dialog of an uploaded (or uploading) file, modeless, at the given screen
        /// point or else in the bottom right corner. Runs on the UI thread.
        /// </summary>
        public static void ShowFileLink(SessionInfo sessionInfo, FileItem item, Point? location)
        {
            UiHelperWinFormBase.ExecuteOnForegroundThread(() =>
            {
                var form = new frmFileLink();
                form.Init(sessionInfo.SessionId, item);
                if (location.HasValue)
                {
                    form.StartPosition = FormStartPosition.Manual;
                    form.Location = location.Value;
                }
                else
                {
                    SetBottomRightLocation(form);
                }
                form.Show();
            }, false);
        }

        /// <summary>
        /// Opens the message form that sends the session's uploaded files to recipients; modal or not.
        /// </summary>
        public static void ShowForm(SessionInfo sessionInfo, FileItem[] files, bool modal)
        {
            var form = new frmSendMessage();
            form.Init(sessionInfo, files);
            if (modal)
            {
                using (form)
                    form.ShowCenteredDialog(null);
            }
            else
            {
                form.Show();
            }
        }
    }
}

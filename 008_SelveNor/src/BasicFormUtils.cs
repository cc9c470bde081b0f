/*
 * Windows Forms helpers for message boxes, wait dialogs, clipboard retries and running code on a
 * control's thread. Error, warning and information messages all go through Show. Show picks an
 * owner window and a caption, and drops a text that is already on screen or that closed within the
 * last two seconds. ShowEx first moves the call onto the owner form's thread; failing that, it
 * uses a stored or current synchronization context, and failing that, it runs directly.
 * ExecuteTaskAndWait blocks on a Task behind a WaitFormDialog built by CreateWaitDialog from
 * shared settings, then rethrows the task's fault or reports cancellation.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Collections.Generic;
using SelveNor.WinUI;

namespace SelveNor
{
    public static class BasicFormUtils
    {
        public static void FixDpi(ContainerControl control)
        {
            WindowsFormUtilities.FixDpi(control);
        }

        /// <summary>
        /// Cached answer of DetectTerminalServer; null until the first check.
        /// </summary>
        private static bool? detectedTerminalServer;
        /// <summary>
        /// Context ShowEx posts errors to when no owner form is found; captured once by
        /// SetSynchronizationContextIfMissing or replaced by SetSynchronizationContext.
        /// </summary>
        private static SynchronizationContext _synchronizationContext;

        /// <summary>
        /// Retries Clipboard.SetText when it throws ExternalException. Attempts run for i = 0
        /// through 6. The seventh failure (i = 6) shows the error text through ShowEx and returns
        /// without throwing, so callers never see the exception.
        /// </summary>
        public static void SetClipboardText(string text)
        {
            for (int i = 0; ; i++)
            {
                try
                {
                    Clipboard.SetText(text);
                }
                catch (ExternalException ex)
                {
                    if (i > 5)
                    {
                        ShowEx(ex.Message);
                        return;
                    }
                    // There is no sleep between attempts; only pending messages are processed
                    // before the next try.
                    Application.DoEvents();
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Treats any process session other than session 1 as a terminal-server session. The answer
        /// is cached after the first call. Whatever ExecuteAndLogError yields when the check fails
        /// (passed false here) is cached the same way.
        /// </summary>
        private static bool DetectTerminalServer()
        {
            if (detectedTerminalServer.HasValue == false)
            {
                detectedTerminalServer = Utils.ExecuteAndLogError(() =>
                {
                    using (var proc = Process.GetCurrentProcess())
                    {
                        return proc.SessionId != 1;
                    }
                }, false);
            }


            return detectedTerminalServer.Value;
        }

        /// <summary>
        /// An explicit WaitFormDialog.UseNonDialog value wins; without one, non-dialog mode is used
        /// unless DetectTerminalServer reports a terminal session.
        /// WaitFormDialog.WaitBeforeShowTimeoutms replaces the dialog's two-second default only
        /// when present; for example, 500 gives a half-second delay. Any failure disposes the
        /// half-built dialog before rethrowing, so callers only own dialogs that were returned.
        /// </summary>
        public static IWaitDialog CreateWaitDialog()
        {
            var settingsProvider = (Factory ?? ClassFactory.Instance).CreatePolicy<SelveNor.Settings.ISharedSettingsValueProvider>();

            var useNonDialogSetting = settingsProvider.GetValueBool((SelveNor.Settings.ValueKey)"WaitFormDialog.UseNonDialog");
            var waitBeforeShowTimeoutSetting = settingsProvider.GetValueInt32((SelveNor.Settings.ValueKey)"WaitFormDialog.WaitBeforeShowTimeoutms");

            WaitFormDialog funcRetval = new WaitFormDialog();

            try
            {
                // A setting has two null layers, HasValue and a nullable inner Value, and both
                // must be set for it to be used.
                if (useNonDialogSetting.HasValue && useNonDialogSetting.Value != null)
                {
                    funcRetval.UseNonDialog = useNonDialogSetting.Value.Value;
                }
                else
                {
                    funcRetval.UseNonDialog = !DetectTerminalServer();
                }

                if (waitBeforeShowTimeoutSetting.HasValue && waitBeforeShowTimeoutSetting.Value != null)
                {
                    funcRetval.WaitBeforeShowTimeout = TimeSpan.FromMilliseconds(waitBeforeShowTimeoutSetting.Value.Value);
                }

                return funcRetval;
            }
            catch
            {
                funcRetval.Dispose();
                throw;
            }
        }

        internal static SelveNor.WinUI.ControlLocalizationHelper Localize(Control control)
        {
            return WindowsFormUtilities.Localize(control, typeof(Properties.Resources));
        }

        /// <summary>
        /// A zero handle maps to null; any other value is wrapped in Win32Window without checking
        /// that the window exists.
        /// </summary>
        public static IWin32Window WindowFromHandle(IntPtr handle)
        {
            return handle != IntPtr.Zero ? new Win32Window(handle) : (IWin32Window)null;
        }

        /// <summary>
        /// On a background thread this sleeps for the full time and never calls isCompleted. On a
        /// foreground thread it loops, pumping messages, until the time passes or isCompleted
        /// returns true; a null isCompleted means the full wait. Example: with a 2 s wait and a
        /// task ending after 0.3 s, it returns after about 0.3 s on a foreground thread but 2 s on
        /// a background one.
        /// </summary>
        public static void WaitUntil(TimeSpan wait, Func<bool> isCompleted)
        {
            if (Thread.CurrentThread.IsBackground)
            {
                if (wait > TimeSpan.Zero)
                    Thread.Sleep(wait);
            }
            else
            {
                var timer = new Stopwatch();
                timer.Start();
                while (timer.Elapsed < wait &&
                    (isCompleted == null || !isCompleted()))
                {
                    Application.DoEvents();
                }
            }
        }

        public static void ShowEx(string message)
        {
            ShowEx(null, message);
        }
        /// <summary>
        /// Null arguments throw, and a disposed control makes the call a no-op. When marshaling is
        /// needed, Invoke blocks until the action ends. The disposal check repeats on the UI
        /// thread, since the control may be disposed while the call is queued, and an
        /// ObjectDisposedException from the marshal is swallowed. Without a created handle, the
        /// action runs on the caller's thread.
        /// </summary>
        public static void DispatchAction(this Control control, Action action)
        {
            if (control == null)
            {
                throw new ArgumentNullException("control");
            }

            if (action == null)
            {
                throw new ArgumentNullException("action");
            }

            if (control.IsDisposed)
            {
                return;
            }

            if (control.IsHandleCreated && control.InvokeRequired)
            {
                try
                {
                    Action del = () =>
                    {
                        if (control.IsDisposed)
                        {
                            return;
                        }
                        action();
                    };
                    control.Invoke(del);
                }
                catch (ObjectDisposedException)
                {
                }
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// Falls back to the active form when no window is given. If the window belongs to a form,
        /// the error shows on that form's thread through DispatchAction. Otherwise it is posted to
        /// the stored context, or else the current one, and shows later. With no context at all, it
        /// shows at once on the calling thread.
        /// </summary>
        public static void ShowEx(IWin32Window window, string message)
        {
            if (window == null && Form.ActiveForm != null)
            {
                window = Form.ActiveForm;
            }

            var arg = new ShowErrorArgs
            {
                Handle = window,
                Message = message
            };

            var cto = window as Control ?? window as Form;
            if (cto != null)
            {
                var form = cto as Form ?? cto.FindForm();
                if (form != null)
                {
                    form.DispatchAction(
                        () => ShowError(arg)
                    );
                    return;
                }
            }

            var syncCtx = _synchronizationContext ?? SynchronizationContext.Current;
            if (syncCtx != null)
            {
                syncCtx.Post(ShowErrorAsync, arg);
            }
            else
            {
                ShowError(arg);
            }
        }

        /// <summary>
        /// Captures the context of the thread that creates f, and only on the first call. Creating
        /// the control when it has no handle lets Windows Forms install its synchronization context
        /// on this thread before it is read.
        /// </summary>
        internal static void SetSynchronizationContextIfMissing(Control f)
        {
            if (_synchronizationContext == null)
            {
                if (!f.IsHandleCreated)
                    f.CreateControl();
                _synchronizationContext = SynchronizationContext.Current;
            }
        }

        /// <summary>
        /// Replaces the stored context unconditionally; passing null restores ShowEx's fallback to
        /// SynchronizationContext.Current.
        /// </summary>
        public static void SetSynchronizationContext(SynchronizationContext synchronizationContext)
        {
            _synchronizationContext = synchronizationContext;
        }

        /// <summary>
        /// Matches the SendOrPostCallback shape so ShowError can be posted to a context.
        /// </summary>
        private static void ShowErrorAsync(object message)
        {
            ShowError((ShowErrorArgs)message);
        }

        private static string appName;
        /// <summary>
        /// Caption fallback for message boxes; reads Messages.ApplicationName until a non-null
        /// value is assigned, and assigning null restores that.
        /// </summary>
        public static string AppName
        {
            get
            {
                return appName ?? SelveNor.Utils.Messages.ApplicationName;
            }
            set
            {
                appName = value;
            }
        }

        public static void ShowError(ShowErrorArgs arguments)
        {
            Trace.WriteLine("ShowError:" + arguments.Message);
            Show(arguments.Handle, arguments.Message, MessageBoxIcon.Hand);
        }

        /// <summary>
        /// Texts whose message box is open right now, so a nested call, such as one from the box's
        /// own message loop, cannot open the same text twice.
        /// </summary>
        private static readonly HashSet<string> activeMessageBoxes = new HashSet<string>();
        /// <summary>
        /// Texts whose box closed recently, each with a stopwatch started at closing; Show purges
        /// entries older than two seconds before checking.
        /// </summary>
        private static readonly Dictionary<string, Stopwatch> msgBlackouts = new Dictionary<string, Stopwatch>();
        private static void Show(IWin32Window wnd, string text, MessageBoxIcon icon)
        {
            // The owner is the explicit window, else the first live frmWait on the calling thread,
            // else PickActiveForm's choice.
            if (wnd == null)
            {
                for (int i = 0; i < Application.OpenForms.Count; i++)
                {
                    var f = Application.OpenForms[i] as frmWait;// any non-disposed non-threaded frmWait will do here
                    if ((f != null) && !f.IsDisposed && !f.InvokeRequired)
                    {
                        wnd = f;
                        break;
                    }
                }
            }

            // The caption comes from the window chosen so far; a form picked later by
            // PickActiveForm only owns the box and does not supply its title.
            var caption = FindCaption(wnd);

            Trace.WriteLine("Show:" + text);

            var blackoutPeriod = TimeSpan.FromSeconds(2);
            // Copying to an array lets expired entries be removed while iterating.
            foreach (var envelope in msgBlackouts.ToArray())
            {
                if (envelope.Value.Elapsed >= blackoutPeriod)
                {
                    msgBlackouts.Remove(envelope.Key);
                }
            }
            // Example: a text dismissed 1 s ago is dropped silently, while the same text 2.5 s
            // after closing shows again; different texts never block each other.
            if (msgBlackouts.ContainsKey(text))
            {
                return;
            }

            // Add returns false when the same text is already on screen; the call then returns
            // without showing anything and without starting a new blackout.
            if (activeMessageBoxes.Add(text))
            {
                if (wnd == null)
                {
                    wnd = Utils.ExecuteAndLogError(() => PickActiveForm());
                }
                try
                {
                    if (wnd == null)
                    {
                        MessageBox.Show(text, caption, MessageBoxButtons.OK, icon);
                    }
                    else
                    {
                        MessageBox.Show(wnd, text, caption, MessageBoxButtons.OK, icon);
                    }
                }
                finally
                {
                    // The blackout starts when the box closes, even if showing it threw, and the
                    // text leaves the active set so later calls are judged by the blackout alone.
                    var timer = new Stopwatch();
                    timer.Start();
                    msgBlackouts[text] = timer;
                    activeMessageBoxes.Remove(text);
                }
            }
        }

        /// <summary>
        /// Returns the active form. Failing that, it returns the first modal open form; if none is
        /// modal, the last open form; and null when no forms are open.
        /// </summary>
        private static Form PickActiveForm()
        {
            Form parentForm = Form.ActiveForm;
            if (parentForm == null)
            {
                var tmp = Application.OpenForms;
                for (int i = 0; i < tmp.Count; i++)
                {
                    parentForm = tmp[i];
                    if (parentForm.Modal)
                    {
                        break;
                    }
                }
            }

            return parentForm;
        }

        public static void ShowWarning(IWin32Window window, string message)
        {
            Show(window, message, MessageBoxIcon.Exclamation);
        }
        public static void ShowInformation(IWin32Window window, string message)
        {
            Show(window, message, MessageBoxIcon.Asterisk);
        }

        public static void ShowWarning(string message)
        {
            ShowWarning(null, message);
        }

        public static bool ShowOkCancel(IWin32Window window, string message)
        {
            return ShowOkCancel(window, message, false);
        }

        /// <summary>
        /// Yes maps to true and No to false; Cancel or closing the box gives null.
        /// </summary>
        public static bool? ShowYesNoCancel(IWin32Window window, string message)
        {
            DialogResult result = MessageBox.Show(window, message, FindCaption(window), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            switch (result)
            {
                case DialogResult.Yes:
                    return true;
                case DialogResult.No:
                    return false;
                default:
                    return null;
            }
        }

        /// <summary>
        /// cancelDefault makes Cancel (Button2) the default button, so Enter does not confirm; only
        /// OK returns true.
        /// </summary>
        public static bool ShowOkCancel(IWin32Window window, string message, bool cancelDefault)
        {
            return MessageBox.Show(window, message, FindCaption(window), MessageBoxButtons.OKCancel, MessageBoxIcon.Question, cancelDefault ? MessageBoxDefaultButton.Button2 : MessageBoxDefaultButton.Button1) == DialogResult.OK;
        }

        /// <summary>
        /// Maps a control to its containing form, then uses the text of a visible open form with
        /// the same handle. Any exception while searching is ignored. Empty titles, hidden forms
        /// and unknown windows fall back to AppName.
        /// </summary>
        private static string FindCaption(IWin32Window wnd)
        {
            if (wnd != null)
            {
                try
                {
                    if (wnd is Control c)
                    {
                        var f = c.FindForm();
                        if (f != null) wnd = f;
                    }
                    foreach (Form item in Application.OpenForms)
                    {
                        if (item.Handle == wnd.Handle && item.Visible)
                        {
                            var text = item.Text;
                            if (!String.IsNullOrEmpty(text))
                            {
                                return text;
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            return AppName;
        }

        private static IClassFactory Factory { get; set; }
        /// <summary>
        /// Resolved again on each read, through Factory or else ClassFactory.Instance.
        /// </summary>
        private static SelveNor.HttpHelpers.IExceptionFactory ExceptionFactory
        {
            get
            {
                return (Factory ?? ClassFactory.Instance).CreatePolicy<SelveNor.HttpHelpers.IExceptionFactory>();
            }
        }
        /// <summary>
        /// Prefers the factory's user-cancel exception; when that yields null, it builds an
        /// OperationCanceledException with the localized UserCanceled text.
        /// </summary>
        private static Exception CreateOperationCanceledException()
        {
            return Utils.ExecuteAndLogError(() => ExceptionFactory?.CreateUserCanceledException()) ?? new OperationCanceledException(Utils.LocalizeString(Utils.Messages.UserCanceled));
        }

        /// <summary>
        /// A task that is already complete shows no dialog. Otherwise the dialog blocks until the
        /// task completes or the user cancels, and it is disposed before results are checked. With
        /// rethrowException, a faulted task throws its AggregateException. A task still running
        /// afterwards means the user cancelled, so the cancel exception is thrown, though the task
        /// itself keeps running.
        /// </summary>
        public static void ExecuteTaskAndWait(this Task task, IWin32Window parentWindow, bool rethrowException)
        {
            if (task == null)
                throw new ArgumentNullException("task");

            if (!task.IsCompleted)
            {
                using (var waitForm = CreateWaitDialog())
                {
                    ExecuteTaskAndWait(waitForm, task, parentWindow);
                }
            }

            if (rethrowException && task.Exception != null)
                throw task.Exception;

            if (!task.IsCompleted)
                throw CreateOperationCanceledException();
        }

        /// <summary>
        /// Wraps the task so the form's timer can poll it. ShowDialog returns when the task
        /// completes or the form closes, and returns at once if the task ends within
        /// WaitBeforeShowTimeout.
        /// </summary>
        public static void ExecuteTaskAndWait(IWaitDialog waitDialog, Task task, IWin32Window parentWindow)
        {
            // IWaitDialog must be disposed by caller
            if (task == null)
                throw new ArgumentNullException("task");
            if (waitDialog == null)
                throw new ArgumentNullException("waitDialog");

            if (!task.IsCompleted)
            {
                waitDialog.SetCompleted(new TaskWaitNonCancellable(task));
                waitDialog.ShowDialog(parentWindow);
            }
        }
    }
}

/*
 * IWaitDialog built on frmWait. The caller sets the task with SetCompleted. ShowDialog then waits
 * up to WaitBeforeShowTimeout while pumping messages, and creates and shows the form only if the
 * task is still running. The form's timer closes it once the task completes. Cancellation and the
 * task's fault are read back from the form, and Dispose hides and closes a form that is still
 * open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SelveNor
{
    internal sealed class WaitFormDialog : IWaitDialog
    {
        public TimeSpan WaitBeforeShowTimeout { get; set; } = TimeSpan.FromSeconds(2);
        private frmWait form;
        private IWaitTask _waitTask;
        private IWin32Window _parentWindow;

        /// <summary>
        /// Shows only for an owner with the same handle as the one recorded at creation. A null
        /// owner always matches, since creation may record the foreground window in its place.
        /// </summary>
        private bool IsOkToShow(IWin32Window parentWindow)
        {
            return parentWindow == null || _parentWindow?.Handle == parentWindow.Handle;
        }

        public void Show(IWin32Window parentWindow)
        {
            if (form == null)
            {
                CreateWindow(parentWindow);
            }

            if (IsOkToShow(parentWindow))
            {
                form.Show(parentWindow);
            }
        }

        /// <summary>
        /// May come before or after CreateWindow; whichever runs second hands the task to the form.
        /// </summary>
        public void SetCompleted(IWaitTask waitTask)
        {
            _waitTask = waitTask;
            FormInitCheck();
        }

        private void FormInitCheck()
        {
            form?.InitCheck(_waitTask);
        }

        /// <summary>
        /// Creates the form once; a second call throws. A Control owner lets Windows Forms center
        /// on it. A bare handle is centered by hand on its restored rectangle: for example, Left
        /// 100 and Width 800 with a 300-wide form give x = 100 + (800 - 300)/2 = 350. A zero handle
        /// or a failed lookup leaves the form centered on screen.
        /// </summary>
        public void CreateWindow(IWin32Window parentWindow)
        {
            if (form != null)
                throw new InvalidOperationException();

            form = new frmWait();
            // Creating this form may capture the UI context that ShowEx later posts errors to.
            BasicFormUtils.SetSynchronizationContextIfMissing(form);

            _parentWindow = parentWindow ?? BasicFormUtils.WindowFromHandle(NativeMethods.GetForegroundWindowOrZero());

            if (_parentWindow is Control)
            {
                form.StartPosition = FormStartPosition.CenterParent;
            }
            else
            {
                var parentWindowHandle = _parentWindow?.Handle ?? IntPtr.Zero;

                form.StartPosition = FormStartPosition.CenterScreen;
                if (parentWindowHandle != IntPtr.Zero)
                {
                    var wndPlacement = WINDOWPLACEMENT.Default;
                    if (NativeMethods.TryGetWindowPlacement(parentWindowHandle, ref wndPlacement))
                    {
                        form.StartPosition = FormStartPosition.Manual;
                        form.Location = new Point(
                            wndPlacement.rcNormalPosition.Left + (wndPlacement.rcNormalPosition.Width - form.Width)/2,
                            wndPlacement.rcNormalPosition.Top + (wndPlacement.rcNormalPosition.Height - form.Height)/2
                        );
                    }
                }
            }
            FormInitCheck();
        }

        public bool UseNonDialog { get; set; }

        /// <summary>
        /// Returns without any UI when the task is already done or finishes during the delay. In
        /// non-dialog mode the form is shown modeless, and messages are pumped until closing
        /// disposes it, so the call still blocks like a dialog.
        /// </summary>
        public void ShowDialog(IWin32Window parentWindow)
        {
            if (_waitTask != null)
            {
                if (_waitTask.IsCompleted)
                    return;

                BasicFormUtils.WaitUntil(WaitBeforeShowTimeout, () => _waitTask.IsCompleted);

                if (_waitTask.IsCompleted)
                    return;
            }

            if (form == null)
            {
                CreateWindow(parentWindow);
            }

            if (IsOkToShow(parentWindow))
            {
                try
                {
                    if (UseNonDialog)
                    {
                        form.Show(parentWindow);
                        while (!form.IsDisposed)
                        {
                            Application.DoEvents();
                        }
                    }
                    else
                    {
                        form.ShowDialog(parentWindow);
                    }
                }
                catch (InvalidOperationException)
                {
                    // single instance is already being shown, ignore
                }
            }
        }

        /// <summary>
        /// Reading form.Handle creates the handle if it does not exist yet.
        /// </summary>
        public SelveNor.Wcf.NativeWindowInfo LoadingWindow => form == null ? null : new SelveNor.Wcf.NativeWindowInfo { Handle = form.Handle.ToInt64() };

        /// <summary>
        /// Cancel comes from the cancel button or a confirmed close; the timer's close sets OK or
        /// Abort instead.
        /// </summary>
        public bool IsCanceled => form != null && form.DialogResult == DialogResult.Cancel;

        public Exception RunException => form?.RunException;

        /// <summary>
        /// Hiding the form first makes frmWait's closing handler skip its confirmation prompt,
        /// which only runs for a visible form.
        /// </summary>
        public void Dispose()
        {
            if (form != null && !form.IsDisposed)
            {
                form.Visible = false;
                form.NoCancel = false;
                form.Close();
            }
        }
    }
}

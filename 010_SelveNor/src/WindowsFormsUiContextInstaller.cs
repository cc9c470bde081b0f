using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using SelveNor;
using SelveNor.Settings;

namespace SelveNor
{
    /// <summary>
    /// Utility methods that ensures appropriate context (thread) is setup to display UI properly. Handles both regular Windows platform, 
    /// and Remote Windows Apps (ICA appliances)
    /// </summary>
    public class WindowsFormsUiContextInstaller: IWindowsFormsUIContextInstaller
    {
        /// <summary>
        /// Records the first thread that called Install; it is set once and never changed
        /// afterwards.
        /// </summary>
        private Thread installContextThread = null;
        private InstallUiContextMode? installUiContextMode;

        /// <summary>
        /// Current settings object used for communicating with the policy settings.
        /// </summary>
        public SharedSettings CurrentSettings
        {
            get { return _settings ?? (_settings = MigrationUtils.Instance.CurrentSettings); }
            set { _settings = value; }
        }

        /// <summary>
        /// Gets whether a synchronisation context has been installed.
        /// </summary>
        public bool IsUiContextInitialized
        {
            get { return _synCtx != null; }
        }

        /// <summary>
        /// Gets value indicating when install UI context should be installed
        /// </summary>
        public InstallUiContextMode InstallUiContextMode
        {
            get
            {
                if (!installUiContextMode.HasValue)
                {
                    // Read once and cached; a missing policy value falls back to the enum's
                    // default (zero) value.
                    installUiContextMode = SettingsHelper.GetEnumPolicySetting<InstallUiContextMode>(CurrentSettings, "InstallUiContextMode").GetValueOrDefault();
                }

                return installUiContextMode.Value;
            }
            set
            {
                installUiContextMode = value;
            }
        }

        private volatile bool _installingContext = false;
        private SynchronizationContext _synCtx = null;
        private SharedSettings _settings;

        /// <summary>
        /// Picks up whatever context the pump has installed, then disposes the helper form once a
        /// context exists. The form stays alive while no context has been captured.
        /// </summary>
        private void CompleteInstallContext()
        {
            if (_synCtx == null && _contextInstallForm != null)
            {
                // context already installed, use it
                _synCtx = SynchronizationContext.Current;
            }

            if (_synCtx != null && _contextInstallForm != null)
            {
                if (!_contextInstallForm.IsDisposed)
                    _contextInstallForm.Dispose();
                _contextInstallForm = null;
            }
        }


        /// <summary>
        /// Gets the current synchronisation context used (if initialized).
        /// </summary>
        public SynchronizationContext SynchronizationContext { get { return _synCtx; } }

        private FormAutoClose _contextInstallForm = null;

        /// <summary>
        /// Gets or sets a number of milliseconds to auto close the form
        /// </summary>
        public int? AutoCloseTimerInterval { get; set; }

        private InstallUiFormShow? installUiFormShowBehavior;

        /// <summary>
        /// Gets or sets whether the context installation form should be suppressed always or allowed
        /// to be closed automatically.
        /// </summary>
        public InstallUiFormShow InstallUiFormShowBehavior
        {
            get
            {
                if (!installUiFormShowBehavior.HasValue)
                {
                    // Read once and cached; without a policy value the default depends on whether
                    // this is an ICA session.
                    installUiFormShowBehavior = SettingsHelper.GetEnumPolicySetting<InstallUiFormShow>(CurrentSettings, "InstallUiFormShow") ?? DefaultUiFormShow;
                }

                return installUiFormShowBehavior.Value;
            }
            set
            {
                installUiFormShowBehavior = value;
            }
        }

        /// <summary>
        /// Citrix sessions report a SESSIONNAME starting with "ICA", and there the helper form is
        /// shown and left open. Everywhere else it is not shown at all. A missing variable counts
        /// as an empty name.
        /// </summary>
        public static InstallUiFormShow DefaultUiFormShow
        {
            get
            {
                string caption = Environment.GetEnvironmentVariable("SESSIONNAME") ?? "";
                if (caption.StartsWith("ICA", StringComparison.OrdinalIgnoreCase))
                {
                    return InstallUiFormShow.ShowButNoAutoClose;
                }
                else
                {
                    return InstallUiFormShow.NoShow;
                }
            }
        }

        /// <summary>
        /// Ensures installed synchronisation context is available on this thread.
        /// </summary>
        public void Install()
        {
            // Only the first caller's thread is remembered; later calls from other threads leave
            // it unchanged.
            if (installContextThread == null)
                installContextThread = Thread.CurrentThread;

            if (InstallUiContextMode == InstallUiContextMode.Never)
                return;

            // Guards against re-entry, for example from DoEvents below: while an install is in
            // progress, the caller keeps pumping messages until the install clears the flag.
            while (_installingContext)
            {
                CompleteInstallContext();

                if (_synCtx != null)
                {
                    Utils.TraceInformation(String.Format("Waiting for {0} on thread {1:0}", typeof(WindowsFormsSynchronizationContext).Name, System.Threading.Thread.CurrentThread.ManagedThreadId));
                }
                // wait to be released by the original caller thread
                Application.DoEvents();
            }

            // would install context on this thread if this is Local Windows
            if (_synCtx == null)
            {
                // Set before any message pumping starts, so that re-entrant calls wait in the loop
                // above.
                _installingContext = true;

                try
                {
                    Utils.TraceInformation(string.Format("Installing {0} on thread {1:0}", typeof(WindowsFormsSynchronizationContext).Name, System.Threading.Thread.CurrentThread.ManagedThreadId));
                    // With AutoInstall on, creating the first control on this thread installs a
                    // WindowsFormsSynchronizationContext as SynchronizationContext.Current.
                    WindowsFormsSynchronizationContext.AutoInstall = true;
                    // dummy form should be created to ensure the context message pump, and UI thread are properly laid in ICA:
                    using (FormAutoClose form = _contextInstallForm = new FormAutoClose())
                    {
                        // An explicit AutoCloseTimerInterval takes precedence over the policy
                        // value; when neither exists the timer keeps its 200 ms default.
                        var timerInterval = AutoCloseTimerInterval ?? SettingsHelper.GetIntPolicySetting(CurrentSettings, "AutoCloseTimer");

                        // 0 or negative values means suppress the timer event
                        if (timerInterval != null && timerInterval > 0)
                        {
                            _contextInstallForm.SetAutoCloseTimerInterval(timerInterval.Value);
                        }

                        Utils.TraceInformation(string.Format("Context form object created on thread {0:0}", System.Threading.Thread.CurrentThread.ManagedThreadId));

                        // Reading Handle forces creation of the native window, which is what
                        // actually triggers the context auto-install.
                        IntPtr h = _contextInstallForm.Handle;

                        // touch handle to ensure form's handle is actually created
                        Utils.TraceInformation(string.Format("Context form handle {0:X} created on thread {1:0}", h, System.Threading.Thread.CurrentThread.ManagedThreadId));

                        // NoShow and ShowButNoAutoClose leave the timer disabled; only
                        // ShowAndClose arms it to close the form.
                        switch (InstallUiFormShowBehavior)
                        {
                            case InstallUiFormShow.ShowButNoAutoClose:
                                break;
                            case InstallUiFormShow.ShowAndClose:
                                _contextInstallForm.EnableAutoCloseOnTimer();
                                break;
                        }

                        if (InstallUiFormShowBehavior != InstallUiFormShow.NoShow)
                        {
                            var sw = new System.Diagnostics.Stopwatch();
                            sw.Start();
                            _contextInstallForm.Show();
                            Utils.TraceInformation(string.Format("Context form Show call completed created on thread {0:0}", System.Threading.Thread.CurrentThread.ManagedThreadId));

                            // process window events until shown and closed again, as a workaround for ICA
                            for (int i = 0; i < 100 && !_contextInstallForm.IsDisposed && sw.ElapsedMilliseconds < _contextInstallForm.TimerInterval && SynchronizationContext.Current == null; i++)
                            {
                                Application.DoEvents();
                            }
                        }
                    }

                    // Runs after the using block, so the form may already be disposed here;
                    // CompleteInstallContext only captures the context and clears the field.
                    CompleteInstallContext();

                    Utils.TraceInformation(typeof(WindowsFormsSynchronizationContext).Name + " is successfully installed");
                }
                finally
                {
                    // Cleared even on failure, so waiting callers are released and the next call
                    // can try again.
                    _installingContext = false;
                }
            }

        }

        /// <summary>
        /// An invisible helper form: zero size, minimized, off screen and out of the taskbar. Its
        /// timer starts disabled and closes the form on its first tick once enabled.
        /// </summary>
        private class FormAutoClose : Form
        {
            private System.ComponentModel.IContainer components;
            private System.Windows.Forms.Timer timer;

            protected override void Dispose(bool disposing)
            {
                if (disposing && components != null)
                {
                    components.Dispose();
                }

                base.Dispose(disposing);
            }

            public FormAutoClose()
            {
                components = new System.ComponentModel.Container();
                timer = new System.Windows.Forms.Timer(components);
                // default setting disables timer
                timer.Enabled = false;
                timer.Interval = 200;
                timer.Tick += new EventHandler(Timer_Tick);
                ShowInTaskbar = false;
                WindowState = FormWindowState.Minimized;
                this.Size = new Size(0, 0);
                StartPosition = FormStartPosition.Manual;
                Location = new Point(-32000, -32000);
            }


            /// <summary>
            /// Sets the auto close interval
            /// </summary>
            /// <param name="interval"></param>
            public void SetAutoCloseTimerInterval(int interval)
            {
                // Windows Forms Timer requires an interval greater than zero, so an interval of 0
                // throws here.
                timer.Interval = interval;
            }

            public void EnableAutoCloseOnTimer()
            {
                timer.Enabled = true;
            }

            public int TimerInterval { get { return timer.Interval; } }

            private void Timer_Tick(object sender, EventArgs e)
            {
                Utils.TraceInformation(string.Format("Context form's Timer event entered on thread {0:0}", System.Threading.Thread.CurrentThread.ManagedThreadId));
                this.Close();
                Utils.TraceInformation("Context form's Timer event called API to close the form ");
            }
        }
    }
}

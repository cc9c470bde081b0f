/*
 * Keeps one synchronization context for running work on the UI thread. Install must run on that
 * thread before the other methods: it installs a context through the
 * IWindowsFormsUIContextInstaller policy when the thread has none, otherwise adopts the current
 * one, and remembers the thread. The ExecuteOnUiThread overloads then post or send callbacks
 * through that context.
 */
using System.Threading;
using System.Windows.Forms;
using SelveNor.WinUI.Skins;

namespace SelveNor
{
    public static class UIContextHelper
    {
        private static SynchronizationContext _synCtx;
        private static Thread _uiThread;

        public static void Install()
        {
            
            // Once a context is stored, later calls do nothing; if none was found, a later call
            // tries again.
            if (_synCtx == null)
            {
                if (SynchronizationContext.Current == null)
                {
                    // With AutoInstall set, Windows Forms installs its own context when a control
                    // is created on the thread.
                    WindowsFormsSynchronizationContext.AutoInstall = true;
                    var wProvider =
                        ClassFactory.Instance.CreatePolicy<IWindowsFormsUIContextInstaller>();
                    wProvider.Install();
                    _synCtx = wProvider.SynchronizationContext;
                }
                // Falls back to the thread's current context when the installer left none.
                if (_synCtx == null) _synCtx = SynchronizationContext.Current;
                if (_synCtx != null)
                {
                    _uiThread = Thread.CurrentThread;
                    BasicFormUtils.SetSynchronizationContext(_synCtx);
                }
            }
        }

        public static bool IsUiContextInitialized { get { return _synCtx != null; } }

        /// <summary>Whether the caller runs on the thread that installed the UI context; null before Install.</summary>
        public static bool? IsUiThread { get { return _uiThread == null ? (bool?)null : _uiThread == Thread.CurrentThread; } }

        public static void ExecuteOnUiThread(SendOrPostCallback callback, object state)
        {
            ExecuteOnUiThread(callback, state, false);
        }

        public static void ExecuteOnUiThread(SendOrPostCallback callback, object state, bool synchronousCall)
        {
            // Throws until Install has stored a context.
            if (_synCtx == null) throw new System.InvalidOperationException();
            // Send blocks until the callback has run on the UI thread; Post queues it and returns
            // at once.
            if (synchronousCall)
            {
                _synCtx.Send(callback, state);
            }
            else
            {
                _synCtx.Post(callback, state);
            }
        }
        public static void ExecuteOnUiThread(System.Action callback)
        {
            // Wraps a plain action; it is always posted, never sent.
            ExecuteOnUiThread(_ => callback(), null);
        }
    }
}

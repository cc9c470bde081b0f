/*
 * Keeps one drag-and-drop hook record per window handle so that a window which is connected again
 * can reuse its existing hook. Connect creates or reuses a HookData for the window, points its
 * callback proxy at a new DropFileCallback and hooks the child windows. Disconnect only clears
 * that callback, which starts the record's disconnected stopwatch. Every Connect and Disconnect
 * call then removes and disposes records that have been disconnected for more than five minutes.
 * If a window comes back with a different item context, its old record is disposed and replaced.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SelveNor.ActiveItemProcessing;
using SelveNor.OutlookModel;

namespace SelveNor
{
    namespace DragDropHooks
    {
        internal class DragDropHookCache : IDisposable
        {
            // number of minutes for which should be the hook stored
            // if the window is reused within this time
            // we use the hook
            private const int CACHE_EXPIRY_MINUTES = 5;
            /// <summary>
            /// Keyed by window handle. Each value owns a WindowHookTarget, and that target is
            /// disposed whenever the entry is removed from the cache.
            /// </summary>
            private readonly Dictionary<IntPtr, HookData> hookedWindows = new Dictionary<IntPtr, HookData>();

            public void Dispose()
            {
                foreach (var data in hookedWindows.Values)
                {
                    data.Dispose();
                }
            }

            /// <summary>
            /// Returns null when the handle has no cached hook.
            /// </summary>
            public IWindowInfo GetWindowInfo(IntPtr handle)
            {
                if (hookedWindows.ContainsKey(handle))
                {
                    return hookedWindows[handle].WindowInfo;
                }
                return null;
            }

            /// <summary>
            /// Pairs a hooked window target with a callback proxy. Connect can then swap the real
            /// callback on the proxy without building a new hook, and the stopwatch measures how
            /// long the record has had no callback.
            /// </summary>
            private sealed class HookData : IDisposable
            {
                private readonly WindowHookTarget target;
                private readonly OutlookItemContext context;

                public IWindowInfo WindowInfo => target;

                public void Dispose()
                {
                    target.Dispose();
                }

                public OutlookItemContext Context => context;

                private readonly DropTargetCallbackProxy dropFileCallback = new DropTargetCallbackProxy();

                private readonly Stopwatch disconnectedWatch = new Stopwatch();

                public HookData(IntPtr window, OutlookItemContext context, bool supportOutlook2019)
                {
                    this.context = context;
                    target = new WindowHookTarget(new WindowClassAnalyzer(window, context, supportOutlook2019), dropFileCallback);
                    // Leaves the stopwatch stopped at zero, so a record that has never been
                    // disconnected reports no elapsed disconnected time.
                    disconnectedWatch.Reset();
                }

                /// <summary>
                /// Zero while a callback is attached; otherwise the time since the last disconnect.
                /// For example, a record cleared six minutes ago reports 6 minutes, which exceeds
                /// the 5-minute limit, so the next cleanup evicts it.
                /// </summary>
                public TimeSpan ElapsedDisconnected
                {
                    get
                    {
                        if (dropFileCallback.CallbackTarget != null)
                        {
                            return TimeSpan.Zero;
                        }
                        return disconnectedWatch.Elapsed;
                    }
                }

                /// <summary>
                /// A non-null target stops and zeroes the stopwatch. Null restarts it from zero, so
                /// the expiry is always measured from the most recent disconnect.
                /// </summary>
                public void SetCallbackTarget(IDropTargetCallback callbackTarget)
                {
                    dropFileCallback.CallbackTarget = callbackTarget;
                    if (callbackTarget != null)
                    {
                        disconnectedWatch.Reset();
                    }
                    else
                    {
                        disconnectedWatch.Restart();
                    }
                }

                public void HookWindows()
                {
                    target.HookChildrenWindows();
                }
            }

            public DragDropHookMode DragDropHookMode { get; set; }

            public void Connect(IntPtr window, OutlookItemContext itemContext, object comItem, ActiveItemAttachmentProcessor attachmentProcessor)
            {
                if (DragDropHookMode != DragDropHookMode.Disabled)
                {
                    HookData data = null;
                    if (hookedWindows.ContainsKey(window))
                    {
                        data = hookedWindows[window];
                        // The same handle now shows another item context, so the old hook cannot
                        // be reused. It is disposed through Utils.ExecuteAndLogError and its entry
                        // is removed before a new one is built.
                        if (data.Context != itemContext)
                        {
                            Utils.ExecuteAndLogError(data.Dispose);
                            data = null;
                            hookedWindows.Remove(window);
                        }
                    }
                    if (data == null)
                    {
                        // Any mode other than Legacy enables the analyzer's Outlook 2019 support.
                        // Disabled never reaches this line.
                        data = new HookData(window, itemContext, DragDropHookMode != DragDropHookMode.Legacy);
                        hookedWindows.Add(window, data);
                    }
                    // Every connect installs a new callback for the current COM item, which also
                    // stops the record's expiry clock.
                    data.SetCallbackTarget(new DropFileCallback(comItem, attachmentProcessor));
                    // Child windows are hooked again on every connect, for a reused record as well
                    // as a new one.
                    data.HookWindows();
                }
                // Cleanup also runs when hooking is disabled, so stale entries are still evicted.
                CleanupExpiredCache();
            }

            public void Disconnect(IntPtr window, OutlookItemContext itemContext)
            {
                if (hookedWindows.ContainsKey(window))
                {
                    // The entry stays cached so a reconnect within the expiry time can reuse it;
                    // only its callback is detached.
                    hookedWindows[window].SetCallbackTarget(null);
                }
                CleanupExpiredCache();
            }

            private void CleanupExpiredCache()
            {
                // Keys are copied to an array first because entries cannot be removed from a
                // Dictionary while it is being enumerated.
                var disconnected = (from h in hookedWindows where h.Value.ElapsedDisconnected > TimeSpan.FromMinutes(CACHE_EXPIRY_MINUTES) select h.Key).ToArray();
                for (int i = 0; i < disconnected.Length; i++)
                {
                    var ptr = disconnected[i];
                    // The using block disposes the record after its key has been removed.
                    using (hookedWindows[ptr])
                    {
                        hookedWindows.Remove(ptr);
                    }
                }
            }

            public void HookWindows(IntPtr window)
            {
                // Unknown handles are ignored.
                if (hookedWindows.ContainsKey(window))
                {
                    hookedWindows[window].HookWindows();
                }
            }
        }
    }
}

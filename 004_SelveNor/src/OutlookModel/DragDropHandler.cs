using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using SelveNor.ActiveItemProcessing;
using SelveNor.DragDropHooks;
using Microsoft.Win32;
using Microsoft.Office.Interop.Outlook;

namespace SelveNor.OutlookModel
{
    internal class DragDropHandler: IDisposable, IWindowInfoService
    {
        private readonly Microsoft.Office.Interop.Outlook._Application _application;
        private readonly IDragDropHandlerServices _hostServices;
        
        // provides a cache for COM object access. Note that this holds a COM reference to corresponding Outlook object,
        // so this instance must be disposed to prevent memory leaks
        private readonly Dictionary<object, HookCache> windowComHooks = new Dictionary<object, HookCache>();
        
        private readonly DragDropHookCache dragDropHookCache = new DragDropHookCache();

        public DragDropHandler(Microsoft.Office.Interop.Outlook._Application application, IDragDropHandlerServices services, DragDropHookMode mode)
        {
            _application = application;
            this._hostServices = services;
            this.dragDropHookCache.DragDropHookMode = mode;
        }

        public IWindowInfo GetWindowInfo(object comWindow)
        {
            var hwnd = _hostServices.GetWindowHandle(comWindow);
            return dragDropHookCache.GetWindowInfo(hwnd);
        }
        
        /// <summary>
        /// Drag-drop hooks are released before item hooks. Clearing the dictionary makes a second
        /// Dispose a no-op for the item hooks.
        /// </summary>
        public void Dispose()
        {
            dragDropHookCache.Dispose();
            Utils.SafeDispose(windowComHooks.Values);
            windowComHooks.Clear();
        }

        /// <summary>
        /// Any error, such as the property being absent, is logged and gives null.
        /// </summary>
        internal static object GetActiveInlineResponse(object explorer)
        {
            // Need to use dynamic here since Outlook Interop assemblies do not include this property
            // See https://docs.microsoft.com/en-us/dotnet/csharp/programming-guide/interop/how-to-access-office-interop-objects
            return Utils.ExecuteAndLogError(() => ((dynamic)explorer).ActiveInlineResponse, null);
        }

        /// <summary>
        /// Checks whether the Inline Response window is actually being shown, and if so, returns a reference to it
        /// NOTE: This method may need to iterate over all open explorer windows in order to identify the
        /// inline response object, and while I have not found one with a high number of explorer windows,
        /// be aware that this may be a performance issue if a lot of windows are open.
        /// </summary>
        /// <param name="itemObject"></param>
        /// <returns></returns>
        private object FindCopyOfInlineResponse(object itemObject)
        {
            // A null item gives null without touching Outlook.
            if (itemObject == null)
            {
                return null;
            }

            _Explorer activeExplorer = null;
            object activeResponse = null;
            object foundResponse = null;
            Explorers explorers = null;

            try
            {
                // The active explorer is checked first, so the loop over all explorers runs only
                // when its inline response is another object. Matching uses == on the wrappers,
                // i.e. reference identity.
                activeExplorer = Utils.ExecuteAndLogError(_application.ActiveExplorer, null);
                if (activeExplorer != null)
                {
                    activeResponse = GetActiveInlineResponse(activeExplorer);
                }

                // check whether top active explorer has it
                if (activeResponse == itemObject)
                {
                    foundResponse = activeResponse;
                }
                else
                {
                    explorers = _application.Explorers;

                    // check whether it's inline in any other windows
                    for (var i = 1; foundResponse == null && i <= explorers.Count; i++)
                    {
                        // Explorers is indexed from 1. The loop ends on the first match and skips
                        // the active explorer, already checked above.
                        object checkResponse = null;
                        Explorer checkExplorer = null;
                        Utils.ExecuteAndLogError(() =>
                        {
                            checkExplorer = explorers[i];
                            if (!ReferenceEquals(checkExplorer, activeExplorer))
                            {
                                checkResponse = GetActiveInlineResponse(checkExplorer);
                                if (checkResponse != null && checkResponse == itemObject)
                                {
                                    foundResponse = checkResponse;
                                }
                            }
                        });

                        // release last reference to unused response (found or not)
                        if (foundResponse != null)
                        {
                            // A found response is returned to the caller, so it must not be
                            // released here. The explorer wrapper is always released.
                            checkResponse = null;
                        }
                        OutlookComHelper.ReleaseComObjects(checkResponse, checkExplorer);
                    }
                }
            }
            finally
            {
                OutlookComHelper.ReleaseComObjects(explorers, activeExplorer);
                // activeResponse is released unless it is the object being returned.
                if (activeResponse != foundResponse)
                {
                    OutlookComHelper.ReleaseComObject(activeResponse);
                }
            }
            return foundResponse;
        }

        /// <summary>
        /// Create a copy of the InlineResponse item, or use the object itself.
        /// We can control it up until InlineResponseCloseEx is called, by the fact that we control our copy
        /// </summary>
        /// <param name="itemObject"></param>
        /// <returns>A cache object, that can be safely disposed afterwards OR NULL if itemObject was null</returns>
        private HookCache MakeCopyOfInlineResponseObject(object itemObject)
        {
            // When no explorer shows the item, the item itself is used and the cache takes its own
            // COM references to it. Disposing the cache releases them.
            var windowsItem = this.FindCopyOfInlineResponse(itemObject);
            var hookObject = new HookCache();
            
            try
            {
                // if there's no copy, use the item we have
                if (windowsItem == null)
                {
                    hookObject.AssignCachePtr(itemObject);
                    windowsItem = itemObject;
                }

                hookObject.ConnectToItem = windowsItem;
                return hookObject;
            }
            catch
            {
                // Releases any references already taken before the exception propagates.
                hookObject.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Hooks the inline response item shown inside an explorer window
        /// </summary>
        /// <param name="itemObject"></param>
        /// <param name="sourceObject"></param>
        public void OnExplorerInlineResponseEx(object itemObject, object sourceObject)
        {
            //  However, due to all the weird things in the InlineResponse windows handling within explorer windows, having an event off the explorer may be
            // just what we need at the moment to handle situations such as read emails in reader pane, then react on a 
            // message in the open inline response window
            
            //  Seems like there can be problems with the case when it's ITEM->EXPLORER->RESPONSE(not-the-object), then messing with the response window messes with ITEM->EXPLORER active inspector ...
            AddWindowComHook(sourceObject, itemObject, OutlookItemContext.Explorer, MakeCopyOfInlineResponseObject);
        }

        /// <summary>
        /// A null item and null converter make AddWindowComHook only dispose the existing hook and
        /// disconnect drag-drop.
        /// </summary>
        private void RemoveWindowComHook(object window, OutlookItemContext itemContext)
        {
            AddWindowComHook(window, null, itemContext, null);
        }

        public void OnInlineResponseCloseEx(object sourceObject)
        {
            RemoveWindowComHook(sourceObject, OutlookItemContext.Explorer);
        }

        /// <summary>
        /// When an inspector is closed, it leaves stale ActiveInspectorProcessors behind
        /// Thus we handle here by explicitly notifying the inspector was closed.
        /// </summary>
        /// <param name="inspector"></param>
        public void OnInspectorClose(object inspector)
        {
            RemoveWindowComHook(inspector, OutlookItemContext.Inspector);
        }

        /// <summary>
        /// Extracts the top frame window handle of an Outlook window.
        /// </summary>
        /// <param name="comWindow"></param>
        /// <returns></returns>
        private IntPtr GetOutlookWindowHandle(object comWindow)
        {
            return _hostServices.GetWindowHandle(comWindow);
        }

        /// <summary>
        /// The actual implementation for the hook connection.
        /// When the item is no longer valid (Inline response COM objects become invalid when the inline repsonse
        /// window closes), the connection is removed if an existing one was present before.
        /// </summary>
        /// <param name="windowKey"></param>
        /// <param name="currentItem"></param>
        /// <param name="itemContext"></param>
        /// <param name="connectToItemFunction">
        /// Optional function to convert the Outlook Item into another, that can be safely cached across multiple windows.
        /// The function MAY NOT return NULL or an invalid object,
        /// MAY create KEEP A REFERENCE TO THE INPUT object in the item returned, and
        /// SHOULD check the object type, validating whether it's pointing to  a valid inline response object. </param>
        private void AddWindowComHook(object windowKey, object currentItem, OutlookItemContext itemContext, Func<object,HookCache> connectToItemFunction)
        {
            // Do some cleanup beforehand, the new handling should not reuse, so rest
            HookCache newHook = null;
            try
            {      
                // Any existing hook for this window is disposed first, even when the same item is
                // connected again, so a window never holds two hooks.
                if (this.windowComHooks.ContainsKey(windowKey))
                {
                    this.windowComHooks[windowKey].Dispose();
                    this.windowComHooks.Remove(windowKey);
                }
                
                // Item is null when it becomes invalid (internally shows as an empty list)
                if (currentItem != null)
                {
                    if (_hostServices.IsComObjectSupported(currentItem))
                    {
                        // The converter may return null, in which case the item itself is wrapped.
                        // A converter-created cache is disposed by the finally if anything below
                        // throws.
                        newHook = connectToItemFunction?.Invoke(currentItem);

                        // If the conversion didn't take place, assume using current item directly
                        if (newHook == null)
                        {
                            newHook = new HookCache();
                            newHook.ConnectToItem = currentItem;
                        }
                        
                        ActiveItemAttachmentProcessor curProcessor = Utils
                            .ExecuteInitialize(_hostServices.CreateItemEventHook(),
                                h =>
                                {
                                    newHook.Connect(h, currentItem);
                                })
                            .AttachmentProcessor;

                        // From here the dictionary owns newHook. Nulling it keeps the finally from
                        // disposing it. If anything before this line throws, the finally disposes
                        // the half-built hook instead.
                        this.windowComHooks.Add(windowKey, newHook);
                        
                        // clear it, so the old hook doesn't get scrapped
                        //   the newHook is referenced by this now
                        newHook = null;

                        // Drag-drop is connected only when a mode is set and the window has a
                        // handle. The item hook stays registered either way.
                        if (dragDropHookCache.DragDropHookMode != DragDropHookMode.None)
                        {
                            var outlookWindow = GetOutlookWindowHandle(windowKey);
                            if (outlookWindow != IntPtr.Zero)
                            {
                                this.dragDropHookCache.Connect(outlookWindow, itemContext, currentItem, curProcessor);
                            }
                        }
                    }
                }
                else
                {
                    // Disconnecting runs whatever DragDropHookMode is set.
                    var outlookWindow = GetOutlookWindowHandle(windowKey);
                    if (outlookWindow != IntPtr.Zero)
                    {
                        this.dragDropHookCache.Disconnect(outlookWindow, itemContext);
                    }
                }
            }
            finally
            {
                newHook?.Dispose();
            }
        }

        /// <summary>
        /// Allows for hooking subwindows - the mail compose window is just reused for editing,so this is needed there
        /// </summary>
        /// <param name="comWindow"></param>
        public void HookSubWindows(object comWindow)
        {
            // A zero handle means nothing is hooked.
            var outlookWindow = GetOutlookWindowHandle(comWindow);
            if (outlookWindow != IntPtr.Zero)
            {
                this.dragDropHookCache.HookWindows(outlookWindow);
            }
        }
        
        /// <summary>
        /// Registers a new inspector
        /// WE WILL ALWAYS GET THIS EVENT BEFORE ANY HookDragDrop calls are made, and the inspector contains
        /// a valid non-null current item.
        /// </summary>
        /// <param name="inspector"></param>
        public void OnNewInspector(object inspector)
        {
            object comItem = null;
            try
            {
                // The cast throws for objects that are not an Inspector. comItem is still null
                // then, so the finally has nothing to release.
                comItem = ((Inspector) inspector).CurrentItem;

                // New Inspector->Don't pass in a new item, GetModel rather used cached CurrentItem, which just enables detection here and will be used for worker operations
                // => For Outlook 2000+ we don't really need the COM object here, but we enable detection of weird new types of items here
                // this allows us to filter them out later before marshalling
                if (comItem != null && _hostServices.IsComObjectSupported(comItem) )
                {
                    // NOTE: Connecting to current item always, as it will replace previous item if found.
                    // This is required to serialize ItemEvents to the worker thread, and also on the main thread otherwise,
                    // we'll get Outlook crashes randomly, due to a race condition in outlook. When everything is serialized on the worker thread,
                    // we know there will be no more events after we're done, even if Outlook itself wants to send us some more later. These events are already scheduled after our ones
                    AddWindowComHook(inspector, comItem, OutlookItemContext.Inspector, null);
                    // Ownership has passed to the hook, so the finally must not release it. Items
                    // that are null or unsupported are released there instead.
                    comItem = null;
                }
            }
            finally
            {
                OutlookComHelper.ReleaseComObject(comItem);
            }
        }

        /// <summary>
        /// Holds the item connection for one window, optionally with an extra COM reference to the item itself
        /// </summary>
        private sealed class HookCache : IDisposable
        {
            private IntPtr cachePtr;
            private OutlookActiveItemEventHook cachedHook;
            private SynchronizationContext threadCtx;
            private static volatile bool singleRefWarningLogged;

            public object ConnectToItem { get; set; }

            /// <summary>
            /// The SynchronizationContext is captured only on an STA thread, so a later release
            /// from another thread can be posted back. GetIUnknownForObject already adds one
            /// reference and AddRef a second, so two are held until ReleaseUnmanagedRefs.
            /// </summary>
            public void AssignCachePtr(object itemObject)
            {
                if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
                {
                    threadCtx = SynchronizationContext.Current;
                }

                cachePtr = Marshal.GetIUnknownForObject(itemObject);
                Marshal.AddRef(cachePtr);
            }

            /// <summary>
            /// Each cache connects once; a second call throws. isCopy is true only when
            /// ConnectToItem is a different reference from currentItem.
            /// </summary>
            public void Connect(OutlookActiveItemEventHook hook, object currentItem)
            {
                if (cachedHook != null)
                {
                    throw new InvalidOperationException();
                }

                cachedHook = hook;
                var isCopy = ConnectToItem != currentItem;
                hook.ConnectTo(ConnectToItem, isCopy);
            }

            /// <summary>
            /// On the finalizer path, on an STA thread, or without a captured context, the release
            /// runs on the current thread. Otherwise it is posted to the captured context and runs
            /// later.
            /// </summary>
            private void ReleaseUnmanagedRefsOnSTA(bool finalizerPath)
            {
                if (finalizerPath || Thread.CurrentThread.GetApartmentState() == ApartmentState.STA || threadCtx == null)
                {
                    ReleaseUnmanagedRefs(finalizerPath);
                    return;
                }

                threadCtx.Post(state => ReleaseUnmanagedRefs(finalizerPath), null);
            }

            private void ReleaseUnmanagedRefs(bool finalizerPath)
            {
                if (cachePtr != IntPtr.Zero)
                {
                    // This drops up to the two references taken in AssignCachePtr. A first release
                    // returning more than zero is followed by a second. A remaining count above 1
                    // is always logged, a count of exactly 1 only once per process, and nothing is
                    // logged from the finalizer.
                    var refCount = Marshal.Release(cachePtr);
                    if (refCount > 0)
                    {
                        if ((refCount > 1 || !singleRefWarningLogged) && !finalizerPath)
                        {
                            Utils.TraceWarning($"Refcount for {cachePtr:X} is {refCount:0} after release, releasing again");
                            singleRefWarningLogged = true;
                        }

                        Marshal.Release(cachePtr);
                    }

                    // Zeroing makes any later call do nothing.
                    cachePtr = IntPtr.Zero;
                }
            }

            public void Dispose()
            {
                Utils.SafeDispose(cachedHook);
                cachedHook = null;
                ReleaseUnmanagedRefsOnSTA(false);
                GC.SuppressFinalize(this);
            }

            ~HookCache()
            {
                ReleaseUnmanagedRefsOnSTA(true);
            }
        }
    }
}

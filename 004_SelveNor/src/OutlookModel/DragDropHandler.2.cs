/*
 * Tracks Outlook windows that show an editable item (inspectors and explorer inline responses) and
 * links each one to an item event hook and to drag-drop hooks on its native window. Every open and
 * close notification goes through AddWindowComHook, which replaces or drops the hook stored under
 * the COM window object. It then connects or disconnects the DragDropHookCache entry keyed by that
 * window's handle and OutlookItemContext. Window handles come from the host services, and a zero
 * handle skips the cache step. Before an inline response is hooked, it is first matched against
 * the explorers' active inline responses.
 */
using System;
using System.Collections.Generic;
using SelveNor.DragDropHooks;
using SelveNor.ItemContainers;
using Microsoft.Office.Interop.Outlook;
using _Application = Microsoft.Office.Interop.Outlook._Application;

namespace SelveNor.OutlookModel
{
    internal class DragDropHandler : IDisposable, IWindowInfoService
    {
        private readonly _Application _application;
        private readonly IDragDropHandlerServices _hostServices;
        /// <summary>
        /// Keyed by the COM window object itself, so a close notification removes the hook only
        /// when it passes the same object that was used when the hook was added.
        /// </summary>
        private readonly Dictionary<object, OutlookActiveItemEventHook> windowComHooks = new Dictionary<object, OutlookActiveItemEventHook>();
        private readonly DragDropHookCache dragDropHookCache = new DragDropHookCache();

        public DragDropHandler(_Application application, IDragDropHandlerServices services, DragDropHookMode mode)
        {
            _application = application;
            _hostServices = services;
            // The mode is set here, before any Connect or HookWindows call can reach the cache.
            dragDropHookCache.DragDropHookMode = mode;
        }

        public void Dispose()
        {
            dragDropHookCache.Dispose();
        }

        public IWindowInfo GetWindowInfo(object comWindow)
        {
            IntPtr windowHandle = _hostServices.GetWindowHandle(comWindow);
            // The COM window is first turned into a native handle by the host services; the cache
            // lookup works only on that handle.
            return dragDropHookCache.GetWindowInfo(windowHandle);
        }

        public void OnExplorerInlineResponseEx(object itemObject, object sourceObject)
        {
            this.AddWindowComHook(sourceObject, itemObject, OutlookItemContext.Explorer,
                this.MakeCopyOfInlineResponseObject);
        }

        private void RemoveWindowComHook(object window, OutlookItemContext itemContext)
        {
            // A null item makes AddWindowComHook dispose any stored hook and disconnect the cache
            // entry for this window and context, so removal shares the add path.
            this.AddWindowComHook(window, null, itemContext, null);
        }

        public void OnInlineResponseCloseEx(object sourceObject)
        {
            this.RemoveWindowComHook(sourceObject, OutlookItemContext.Explorer);
        }

        public void OnInspectorClose(object inspector)
        {
            this.RemoveWindowComHook(inspector, OutlookItemContext.Inspector);
        }

        private IntPtr GetOutlookWindowHandle(object comWindow)
        {
            return _hostServices.GetWindowHandle(comWindow);
        }

        /// <summary>
        /// Each call first disposes and forgets any hook already stored for windowKey. It then
        /// installs a new hook for a non-null, supported item, or disconnects the window's cache
        /// entry for a null item. An unsupported non-null item ends with no hook stored and the
        /// cache left as it was.
        /// </summary>
        private void AddWindowComHook(object windowKey, object currentItem, OutlookItemContext itemContext, Func<object, object> connectToItemFunction)
        {
            OutlookActiveItemEventHook hook = null;

            try
            {
                if (this.windowComHooks.ContainsKey(windowKey))
                {
                    this.windowComHooks[windowKey].Dispose();
                    this.windowComHooks.Remove(windowKey);
                }

                if (currentItem != null)
                {
                    if (_hostServices.IsComObjectSupported(currentItem))
                    {
                        hook = this._hostServices.CreateItemEventHook();
                        var attachmentProcessor = hook.AttachmentProcessor;
                        // connectToItemFunction may substitute another object for the item; with
                        // no function or a null result the item itself is used, and copy is true
                        // only when the object differs by reference.
                        object connectToObject = connectToItemFunction?.Invoke(currentItem) ?? currentItem;
                        bool copy = connectToObject != currentItem;
                        hook.ConnectTo(connectToObject, copy);
                        this.windowComHooks.Add(windowKey, hook);
                        // The dictionary now owns the hook, so clearing the local keeps the
                        // finally block from disposing it, while a throw before this point
                        // disposes the half-built hook.
                        hook = null;

                        IntPtr windowHandle = GetOutlookWindowHandle(windowKey);
                        if (windowHandle != IntPtr.Zero)
                        {
                            // The cache receives the original item, not any object substituted by
                            // connectToItemFunction.
                            this.dragDropHookCache.Connect(windowHandle, itemContext, currentItem, attachmentProcessor);
                        }
                    }
                }
                else
                {
                    IntPtr windowHandle = GetOutlookWindowHandle(windowKey);
                    if (windowHandle != IntPtr.Zero)
                    {
                        this.dragDropHookCache.Disconnect(windowHandle, itemContext);
                    }
                }
            }
            finally
            {
                hook?.Dispose();
            }
        }

        public void HookSubWindows(object comWindow)
        {
            IntPtr windowHandle = GetOutlookWindowHandle(comWindow);
            if (windowHandle != IntPtr.Zero)
            {
                this.dragDropHookCache.HookWindows(windowHandle);
            }
        }

        public void OnNewInspector(object inspector)
        {
            object currentItem = null;

            try
            {
                // The cast assumes the notification passes an Inspector; a failed cast throws
                // before anything needs releasing.
                currentItem = ((Inspector) inspector).CurrentItem;
                if (currentItem != null && _hostServices.IsComObjectSupported(currentItem))
                {
                    this.AddWindowComHook(inspector, currentItem, OutlookItemContext.Inspector, null);
                    // The item now belongs to the hook, so it is cleared to keep the finally block
                    // from releasing it; an unsupported item falls through and is released.
                    currentItem = null;
                }
            }
            finally
            {
                OutlookComHelper.ReleaseComObject(currentItem);
            }
        }

        private static object GetActiveInlineResponse(_Explorer explorer)
        {
            // Late binding through dynamic reads ActiveInlineResponse, and the call runs inside
            // Utils.ExecuteAndLogError with null as its second argument.
            return Utils.ExecuteAndLogError<object>(() => ((dynamic)explorer).ActiveInlineResponse, null);
        }

        /// <summary>
        /// Looks for an explorer whose active inline response is the same reference as itemObject,
        /// checking the active explorer first and then the others in collection order. Returns that
        /// reference or null, and releases every COM object it fetched except the one returned.
        /// </summary>
        private object FindCopyOfInlineResponse(object itemObject)
        {
            if (itemObject == null)
            {
                return null;
            }

            _Explorer explorer = null;
            object currentReplyItem = null;
            object foundReplyItem = null;
            Explorers explorers = null;

            try
            {
                try
                {
                    explorer = this._application.ActiveExplorer();
                }
                catch
                {
                    explorer = null;
                }

                if (explorer != null)
                {
                    currentReplyItem = GetActiveInlineResponse(explorer);
                }

                // itemObject is non-null here, so when there is no active explorer or no inline
                // response the search always moves on to the other explorers.
                if (currentReplyItem == itemObject)
                {
                    foundReplyItem = currentReplyItem;
                }
                else
                {
                    explorers = _application.Explorers;

                    // Outlook collections are 1-based, so i runs from 1 to Count inclusive.
                    for (int i = 1; i <= explorers.Count && foundReplyItem == null; i++)
                    {
                        object otherReplyItem = null;
                        Explorer otherExplorer = null;

                        try
                        {
                            otherExplorer = (Explorer) explorers[i];
                            // Skips the active explorer, which was already checked above.
                            if (!ReferenceEquals(otherExplorer, explorer))
                            {
                                otherReplyItem = GetActiveInlineResponse(otherExplorer);
                                if (otherReplyItem != null && otherReplyItem == itemObject)
                                {
                                    foundReplyItem = otherReplyItem;
                                    // Cleared so the finally below releases only the explorer and
                                    // not the item being returned.
                                    otherReplyItem = null;
                                    break;
                                }
                            }
                        }
                        catch
                        {
                            // ignored
                        }
                        finally
                        {
                            OutlookComHelper.ReleaseComObjects(otherReplyItem, otherExplorer);
                        }
                    }
                }
            }
            finally
            {
                OutlookComHelper.ReleaseComObjects(explorers, explorer);
                // When the match came from the active explorer, currentReplyItem is the returned
                // object and must stay alive.
                if (currentReplyItem != foundReplyItem)
                {
                    OutlookComHelper.ReleaseComObject(currentReplyItem);
                }
            }

            return foundReplyItem;
        }

        /// <summary>
        /// Supplies AddWindowComHook with the object that the hook connects to for an inline
        /// response.
        /// </summary>
        private object MakeCopyOfInlineResponseObject(object itemObject)
        {
            // first look to see if we already have a copy of this response (from the perspective of this COM object)
            object copy = FindCopyOfInlineResponse(itemObject);
            if (copy == null)
            {
                // if not, just use hold the reference by AddRef'ing it
                IntPtr unknown = System.Runtime.InteropServices.Marshal.GetIUnknownForObject(itemObject);
                System.Runtime.InteropServices.Marshal.AddRef(unknown);
                System.Runtime.InteropServices.Marshal.Release(unknown);
                copy = itemObject;
            }
            return copy;
        }
    }
}

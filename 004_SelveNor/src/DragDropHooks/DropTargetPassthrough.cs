/*
 * Sits in front of an existing native drop target, holding a counted reference to that target's
 * pointer and exposing its own COM IOleDropTarget pointer through Pointer. Drag entry is answered
 * locally from the data formats. Drag-over and leave are forwarded to the original target, and the
 * drag-over effect is widened to copy or move when the parent callback could take the files. On
 * drop, files that can be extracted go to the parent callback; otherwise the drop may be replayed
 * on the original target as enter, over and drop. A thread-static guard stops nested drag-over and
 * drop calls on the same thread from forwarding again, and Dispose releases both COM references.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using IDisposable = System.IDisposable;

#pragma warning disable 618
using SelveNor.OutlookModel;

namespace SelveNor.DragDropHooks {
    internal class DropTargetPassthrough : IOleDropTarget, IDisposable {
        /// <summary>
        /// HRESULT values used by OleDrop; S_OK reports the drop as handled and DRAGDROP_S_CANCEL
        /// as refused.
        /// </summary>
        public const int DRAGDROP_S_DROP = 0x00040100;
        public const int DRAGDROP_S_CANCEL = 0x00040101;
        public const int DRAGDROP_S_USEDEFAULTCURSORS = 0x00040102;
        public const int S_OK = 0;

        private IntPtr passthrough;
        private readonly IDropTargetCallback parent;
        private long pointLastDrag;
        private const int fixOleEnter = 3;
        private const int fixOleDragOver = 3;
        private const int fixOleDropFile = 5;

        /// <summary>
        /// Non-null while a guarded OleDragOver or OleDrop runs on this thread; OleAllowed sets it
        /// and DisposableTrackOle clears it.
        /// </summary>
        [ThreadStatic]
        private static DisposableTrackOle inOleOperation;

        private int lastKeyState;

        public DropTargetPassthrough (IntPtr passthrough, IDropTargetCallback parent) {
            this.passthrough = passthrough;
            // Keeps the original target alive for the lifetime of this object; Dispose releases
            // this reference.
            Marshal.AddRef (passthrough);

            this.parent = parent;

            // The pointer native code calls into; obtaining it adds a reference, which Dispose
            // releases.
            Pointer = Marshal.GetComInterfaceForObject (this, typeof (IOleDropTarget));
        }

        public IntPtr Pointer { get; private set; }

        /// <summary>
        /// Returns null when an operation is already in progress on this thread, so a nested call
        /// does not forward again; disposing the returned tracker reopens the guard.
        /// </summary>
        private static IDisposable OleAllowed ()
        {
            if (inOleOperation != null) {
                return null;
            }

            inOleOperation = new DisposableTrackOle ();
            return inOleOperation;
        }

        public int OleDragEnter (object pDataObj, [MarshalAs (UnmanagedType.U4)] int grfKeyState, long pt, [MarshalAs (UnmanagedType.U4)] ref int pdwEffect)
        {
            // Entry is not forwarded: data in the file-drop list or file data formats allows copy
            // or move, and anything else refuses the drag.
            if (HasFileDescriptor (pDataObj)) {
                pdwEffect = (int) (DragDropEffects.Copy | DragDropEffects.Move);
            } else {
                pdwEffect = (int) DragDropEffects.None;
            }

            return S_OK;
        }

        public int OleDragOver ([MarshalAs (UnmanagedType.U4)] int grfKeyState, long pt, [MarshalAs (UnmanagedType.U4)] ref int pdwEffect)
        {
            lastKeyState = grfKeyState;

            if (pt != pointLastDrag) {
                pointLastDrag = pt;
            }

            // Works on a local copy so the finally block writes the effect back on every exit,
            // including the nested early return where it stays unchanged.
            var effect = pdwEffect;
            try {
                using (var ole = OleAllowed ()) {
                    if (ole == null) {
                        return S_OK;
                    }

                    return Utils.ExecuteAndLogError (() =>
                        {
                            using (var wrapper = new DropTargetWrapper (passthrough)) {
                                var result = wrapper.DropTarget.OleDragOver (grfKeyState, pt, ref effect);
                                // If the original target refuses but the parent could import the
                                // files under the current key state, the drag is allowed anyway so
                                // the drop can still reach OleDrop.
                                if (effect == (int) DragDropEffects.None && CanProcessDrop (grfKeyState)) {
                                    effect = (int) (DragDropEffects.Copy | DragDropEffects.Move);
                                }

                                return result;
                            }
                        }, 0
                    );
                }
            } finally {
                pdwEffect = effect;
            }
        }

        private bool CanProcessDrop (int grfKeyState)
        {
            if (!parent.CanProcessDropFiles) {
                return false;
            }

            var state = grfKeyState;
            // A key state of 0 falls back to the one saved by OleDragOver.
            if (state == 0) {
                state = lastKeyState;
            }

            return DragDropHelper.IsValidDropIntercept (state);
        }

        private static bool HasFileDescriptor (object pDataObj)
        {
            // The temporary wrapper is released even when the format check throws.
            var dataObj = new DataObject (pDataObj);
            try {
                return HasFileDescriptor (dataObj);
            } finally {
                DragDropHelper.ReleaseDataObject (dataObj);
            }
        }

        private static bool HasFileDescriptor (DataObject dataObj)
        {
            return dataObj.ContainsFileDropList () ||
                   NativeMethods.HasFileData (dataObj);
        }

        public int OleDragLeave ()
        {
            // Leave is forwarded unchanged to the original target without the reentrancy guard.
            return Utils.ExecuteAndLogError (() =>
                {
                    using (var wrapper = new DropTargetWrapper (passthrough)) {
                        return wrapper.DropTarget.OleDragLeave ();
                    }
                }, 0
            );
        }

        public int OleDrop (object pDataObj, [MarshalAs (UnmanagedType.U4)] int grfKeyState, long pt, [MarshalAs (UnmanagedType.U4)] ref int pdwEffect)
        {
            Utils.TraceVerbose ("OleDrop started");

            var effect = pdwEffect;
            DataObject dataObj = null;
            try {
                using (var ole = OleAllowed ()) {
                    // A nested drop on the same thread is refused outright with no effect.
                    if (ole == null) {
                        Utils.TraceVerbose ("OleDrop canceling");

                        effect = (int) DragDropEffects.None;
                        return DRAGDROP_S_CANCEL;
                    }

                    return Utils.ExecuteAndLogError<int> (() =>
                        {
                            Utils.TraceVerbose ("OleDrop intercepted");

                            var result = false;
                            // The cast requires a COM IDataObject; dataObj is assigned here so the
                            // outer finally can release it.
                            dataObj = new DataObject ((System.Runtime.InteropServices.ComTypes.IDataObject) pDataObj);
                            // When the parent cannot import files, result stays false and the drop
                            // is canceled without reaching the original target.
                            if (parent.CanProcessDropFiles) {
                                Utils.TraceVerbose ("Parent can process drop files");

                                // We try to get a list of all available files even
                                // with just the content of the filegroupdescriptor and the 
                                // filecontents (see FALLBACK-POSSIBLE comment).
                                var files = NativeMethods.GetAllFiles (dataObj);
                                if (files != null && files.Any ()) {
                                    Utils.TraceInformation ("OleDrop intercepted with files: " + string.Join (",", files.Select (f => f.FileName)));

                                    // If the parent refuses the extracted files, result stays
                                    // false and the drop is canceled rather than replayed.
                                    if (parent.ProcessDropFiles (files)) {
                                        Utils.TraceVerbose ("Files have been processed");

                                        effect = (int) DragDropEffects.Copy;
#pragma warning disable AsyncFixer02 // Long-running or blocking operations inside an async method
                                        Utils.ExecuteAndLogError (() =>
                                            {
                                                // For some reasons, we are receiving both a drag leave AND a
                                                // drop event for each dropping operation. This causes the 
                                                // notifyparent object to be invalidated on the unmanaged side.
                                                using (var wrapper = new DropTargetWrapper (passthrough)) {
                                                    Utils.ExecuteAndLogComError (wrapper.DropTarget.OleDragLeave);
                                                }
                                            }
                                        );
#pragma warning restore AsyncFixer02 // Long-running or blocking operations inside an async method

                                        return S_OK;
                                    }
                                } else if (NativeMethods.HasFileData (dataObj)) {
                                    if (!dataObj.GetDataPresent ("Recipient SIP Format")) {
                                        // Fall back to the existing handler, which could figure out
                                        // that this is a Attachment by using other methods.
                                        // Recipients via RTF are excluded since this will only
                                        // lead to an error.
                                        // Scenario for this:
                                        // - file is not on disk, but attached to an email message
                                        // - cannot access the file descr. directly, so GetAllFiles returns nothing,
                                        //   but then leading to FALLBACK-POSSIBLE path.
                                        effect = (int) (DragDropEffects.Copy | DragDropEffects.Link);

                                        result = true;
                                    }
                                } else {
                                    // Data with no file content at all is handed on to the
                                    // original target with the effect it arrived with.
                                    result = true;
                                }
                            }

                            // The replay follows a native drag's order (enter, then over, then
                            // drop), passing the same effect variable through all three so each
                            // step starts from the previous step's answer.
                            if (result) {
                                using (var wrapper = new DropTargetWrapper (passthrough)) {
                                    Utils.TraceVerbose ("OleDrop fallback: OleDragEnter");

                                    var hresult = wrapper.DropTarget.OleDragEnter (pDataObj, grfKeyState, pt, ref effect);
                                    if (hresult != S_OK) {
                                        Utils.TraceError (
                                            $"Fallback OleDragEnter returned {hresult}, formats: {string.Join (",", dataObj.GetFormats ())}");
                                    }

                                    // If the original target refuses on enter, the replay stops
                                    // and the drop is canceled.
                                    if (effect != (int) DragDropEffects.None) {
                                        Utils.TraceVerbose (() => Utils.FormatInvariant ($"OleDrop fallback: OleDragOver, effect {effect}"));

                                        hresult = wrapper.DropTarget.OleDragOver (grfKeyState, pt, ref effect);
                                        if (hresult != S_OK) {
                                            Utils.TraceError (
                                                $"Fallback OleDragOver returned {hresult}, formats: {string.Join (",", dataObj.GetFormats ())}");
                                        }

                                        Utils.TraceVerbose (() => Utils.FormatInvariant ($"OleDrop fallback: OleDrop, effect {effect}"));

                                        hresult = wrapper.DropTarget.OleDrop (pDataObj, grfKeyState, pt, ref effect);
                                        // The original target's HRESULT is returned as is, so its
                                        // own success or cancel decides the outcome.
                                        return hresult;
                                    }
                                }
                            }

                            effect = (int) DragDropEffects.None;

                            return DRAGDROP_S_CANCEL;
                        }, 0
                    );
                }
            } finally {
                Utils.TraceVerbose ("OleDrop exit");

                // dataObj is only set inside the lambda, so it is still null on the nested path or
                // when nothing was wrapped.
                if (null != dataObj) {
                    DragDropHelper.ReleaseDataObject (dataObj);
                }

                // Writes back whatever effect the chosen path settled on, including None for a
                // cancel.
                pdwEffect = effect;
            }
        }

        #region IDisposable

        public void Dispose ()
        {
            Dispose (isDisposing: true);
            GC.SuppressFinalize (this);
        }

        protected virtual void Dispose (bool isDisposing)
        {
            // Each pointer is zeroed after release so repeated Dispose calls release each
            // reference only once.
            if (passthrough != IntPtr.Zero) {
                Marshal.Release (passthrough);
                passthrough = IntPtr.Zero;
            }

            if (Pointer == IntPtr.Zero) {
                return;
            }

            Marshal.Release (Pointer);
            Pointer = IntPtr.Zero;
        }

        ~DropTargetPassthrough ()
        {
            Dispose (false);
        }

        #endregion

        /// <summary>
        /// Disposing clears the thread-static guard so the next drag-over or drop on this thread
        /// may forward again.
        /// </summary>
        private sealed class DisposableTrackOle : IDisposable {
            public void Dispose ()
            {
                inOleOperation = null;
            }
        }
    }
}

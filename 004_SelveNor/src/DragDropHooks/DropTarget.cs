/*
 * Implements an OLE drop target for a window that accepts only dropped file paths and hands them
 * to an IDropTargetCallback as file attachments. The constructor caches any drop-target interface
 * pointer the window already stores under the OleDropTargetInterface property, and Dispose revokes
 * OLE drag-drop registration for that window. During a drag, OleDragOver reports a copy effect and
 * records the key state. OleDrop then wraps the incoming data object and lets ProcessOleDrop
 * decide whether the callback consumed the files. It releases the data object whether or not the
 * drop succeeds.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

#pragma warning disable 618
using SelveNor.OutlookModel;

namespace SelveNor.DragDropHooks
{
    internal class DropTarget : IOleDropTarget, IDisposable
    {
        private DragDropEffects lastEffect;
        private IDataObject dataObject;
        private readonly IntPtr ownerHandle;
        private readonly WindowRefSafeHandle originalInterface;
        private readonly IDropTargetCallback dropCallback;
        /// <summary>
        /// Key state seen on the most recent OleDragOver, used by ProcessOleDrop when OleDrop
        /// passes a key state of 0.
        /// </summary>
        private int lastKeyState;

        public DropTarget (IntPtr handle, IDropTargetCallback dropCallback)
        {
            ownerHandle = handle;
            this.dropCallback = dropCallback;

            // A zero result means no pointer is stored, so originalInterface stays null, which
            // Dispose allows for through its null-conditional call.
            var originalInterface = NativeMethods.GetProp (ownerHandle, "OleDropTargetInterface");
            if (IntPtr.Zero != originalInterface) {
                this.originalInterface = new WindowRefSafeHandle (originalInterface);

                Utils.TraceInformation ($"caching original DragDrop handler: {(int) this.originalInterface.Handle:X}");
            }
        }

        ~DropTarget ()
        {
            Dispose (false);
        }

        #region Implementation of IDisposable

        public void Dispose ()
        {
            Dispose (isDisposing: true);
            GC.SuppressFinalize (this);
        }

        protected virtual void Dispose (bool isDisposing)
        {
            originalInterface?.Dispose ();

            // The cached handle is disposed first in every case; revocation only runs when a
            // window handle was supplied.
            if (ownerHandle == IntPtr.Zero) {
                return;
            }

            var hresult = NativeMethods.OleRevokeDragDrop (ownerHandle);
            Utils.TraceError (string.Format (CultureInfo.CurrentCulture, "OleRevokeDragDrop on {0:X} returned {1:X}", (int) ownerHandle, hresult));
        }

        #endregion

        /// <summary>
        /// Uses the object directly when it already is a Windows Forms IDataObject, otherwise wraps
        /// a COM IDataObject in a DataObject; any other type yields null, which ProcessOleDrop
        /// treats as nothing to drop.
        /// </summary>
        private static IDataObject GetDataObject (object pDataObj)
        {
            var result = pDataObj as IDataObject;
            if (result != null) return result;

            var pdo = pDataObj as System.Runtime.InteropServices.ComTypes.IDataObject;
            if (pdo == null) return result;

            result = new DataObject (pdo);
            return result;
        }

        int IOleDropTarget.OleDragEnter (object pDataObj, int grfKeyState, long pt, ref int pdwEffect)
        {
            // Refuses on entry and does not keep the data object; OleDrop takes it from its own
            // argument instead.
            pdwEffect = 0;
            return 0;
        }

        int IOleDropTarget.OleDragOver (int grfKeyState, long pt, ref int pdwEffect)
        {
            var dea = new DragEventArgs (dataObject, grfKeyState, GetX (pt), GetY (pt), (DragDropEffects) pdwEffect, lastEffect);
            dea.Effect = DragDropEffects.Copy;
            pdwEffect = (int) dea.Effect;
            lastEffect = dea.Effect;

            lastKeyState = grfKeyState;

            return 0;
        }

        int IOleDropTarget.OleDragLeave ()
        {
            DragDropHelper.ReleaseDataObject (dataObject);
            dataObject = null;
            return 0;
        }

        int IOleDropTarget.OleDrop (object pDataObj, int grfKeyState, long pt, ref int pdwEffect)
        {
            Utils.TraceVerbose ("DropTarget OleDrop");

            // A null argument keeps the previous data object, which OleDragLeave may already have
            // cleared to null.
            if (null != pDataObj) {
                DragDropHelper.ReleaseDataObject (dataObject);
                dataObject = GetDataObject (pDataObj);
            }

            try {
                if (ProcessOleDrop (grfKeyState)) {
                    return DropTargetPassthrough.S_OK;
                }
            } finally {
                DragDropHelper.ReleaseDataObject (dataObject);
                dataObject = null;
            }

            lastEffect = DragDropEffects.None;
            return DropTargetPassthrough.DRAGDROP_S_CANCEL;
        }

        private bool ProcessOleDrop (int grfKeyState)
        {
            // A key state of 0 on the drop falls back to the one recorded by OleDragOver before
            // IsValidDropIntercept checks it.
            if (grfKeyState == 0) {
                grfKeyState = lastKeyState;
            }

            if (!dropCallback.CanProcessDropFiles) {
                return false;
            }

            if (dataObject == null || !DragDropHelper.IsValidDropIntercept (grfKeyState)) {
                return false;
            }

            if (!(dataObject.GetData (DataFormats.FileDrop) is System.Collections.Generic.IEnumerable<string> files)) {
                return false;
            }

            // Select is deferred, so each path becomes a FileInfo-backed FileSourceAttachment only
            // as the callback enumerates the sequence.
            if (dropCallback.ProcessDropFiles (files.Select (f => new ItemContainers.FileSourceAttachment (new System.IO.FileInfo (f)))))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// X is the low 32 bits of the packed point and Y the high 32; for pt = 0x00000064000000C8,
        /// GetX gives 200 and GetY gives 100.
        /// </summary>
        private static int GetX (long pt)
        {
            return (int) (uint) (pt & 0xFFFFFFFFL);
        }

        private static int GetY (long pt)
        {
            return (int) (uint) ((pt >> 32) & 0xFFFFFFFFL);
        }
    }
}

/*
 * Turns a raw IOleDropTarget pointer into a managed object held by the ComItemWrapper base and
 * exposed as DropTarget.
 */
using System;
using System.Runtime.InteropServices;

namespace SelveNor.DragDropHooks
{
    internal class DropTargetWrapper : ComItemWrapper<IOleDropTarget>
    {
        public DropTargetWrapper(IntPtr pDropTarget) : base((IOleDropTarget)Marshal.GetObjectForIUnknown(pDropTarget))
        {
        }

        public IOleDropTarget DropTarget => ComItem;
    }
}

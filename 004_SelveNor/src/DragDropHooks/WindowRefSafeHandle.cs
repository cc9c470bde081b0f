using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace SelveNor.DragDropHooks
{
    internal class WindowRefSafeHandle : SafeHandleZeroOrMinusOneIsInvalid, IWin32Window
    {
        /// <summary>
        /// Takes a COM reference on the pointer it wraps.
        /// </summary>
        public WindowRefSafeHandle(IntPtr handle) : base(true)
        {
            SetHandle(handle);
            Marshal.AddRef(handle);
        }

        /// <summary>
        /// Gives back that reference at most once. Marking the handle invalid makes any later call
        /// return false.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            if (!IsInvalid)
            {
                Marshal.Release(base.handle);
                SetHandleAsInvalid();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same semantics as the base type SafeHandle.handle, but normalizes the signed/unsigned-ness of the
        /// native type to IWin32Window.Handle's IntPtr type.
        /// </summary>
        public IntPtr Handle => base.handle;
    }
}

/*
 * Lightweight IWin32Window over a raw handle, compared by handle value. Equals also matches a
 * boxed IntPtr with the same value, and a default instance wraps a zero handle.
 */
using System;
using System.Windows.Forms;

namespace SelveNor
{
    public struct Win32Window : IWin32Window, IEquatable<Win32Window>
    {
        private readonly IntPtr handle;
        public Win32Window(IntPtr handle)
        {
            this.handle = handle;
        }

        public IntPtr Handle => handle;

        public override int GetHashCode() => handle.GetHashCode();

        public override bool Equals(object obj)
        {
            // A Win32Window equals its boxed raw handle, but the reverse, IntPtr.Equals given a
            // Win32Window, is false.
            if (obj is IntPtr) return ((IntPtr)obj).Equals(handle);
            return obj is Win32Window && ((Win32Window)obj).handle == handle;
        }

        public static bool operator ==(Win32Window value1, Win32Window value2) => value1.handle == value2.handle;

        public static bool operator !=(Win32Window value1, Win32Window value2) => value1.handle != value2.handle;

        public override string ToString() => handle.ToString();

        public bool Equals(Win32Window other)
        {
            return handle == other.handle;
        }
    }
}

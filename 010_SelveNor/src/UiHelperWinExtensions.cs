using System;
using System.Windows.Forms;
using SelveNor.Wcf;

namespace SelveNor
{
    /// <summary>
    /// Converts between a window and the handle form (NativeWindowInfo) in which windows travel over WCF.
    /// </summary>
    public static class UiHelperWinExtensions
    {
        /// <summary>
        /// The window of the handle; null when no handle is given (null, 0 or -1).
        /// </summary>
        public static IWin32Window Unwrap(this NativeWindowInfo windowInfo)
        {
            var handle = windowInfo?.Handle ?? 0;
            if (handle == 0 || handle == -1)
                return null;
            return new Win32Window(new IntPtr(handle));
        }

        public static NativeWindowInfo Wrap(this IWin32Window window)
        {
            if (window == null)
                return null;
            return new NativeWindowInfo { Handle = window.Handle.ToInt64() };
        }
    }
}

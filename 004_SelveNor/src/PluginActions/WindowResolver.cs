/*
 * Turns an Outlook COM window into an IWin32Window usable as a dialog owner, returning null
 * whenever the handle cannot be obtained or belongs to another process.
 */
using System;
using SelveNor.ItemContainers;
using System.Windows.Forms;
using SelveNor.OutlookModel;

namespace SelveNor.PluginActions
{
    internal class WindowResolver : IWindowResolver
    {
        readonly IHostInfo _hostInfo;

        public WindowResolver(IHostInfo hostInfo)
        {
            _hostInfo = hostInfo;
        }

        public IWin32Window GetNativeWindow(IOutlookItemContext contextWrapper)
        {
            // Any failure while reading the item's window context yields null instead of an
            // exception.
            try
            {
                object olWindow = contextWrapper.WindowContext.ComWindow;
                return GetNativeWindowForComWindow(olWindow);
            }
            catch
            {
                return null;
            }
        }

        public IWin32Window GetNativeWindowForComWindow(object comWindow)
        {
            if (comWindow != null)
            {
                IntPtr hWnd = IntPtr.Zero;
                try
                {
                    hWnd = _hostInfo.GetWindowHandle(comWindow);
                }
                catch
                {
                }
                // A zero handle, including one left after a swallowed lookup error, or a handle
                // outside this process yields null.
                if (hWnd != IntPtr.Zero && NativeMethods.CheckWindowHandleBelongsToCurrentProcess(hWnd))
                    return new Win32Window(hWnd);
            }
            return null;
        }
    }
}

/*
 * Maps an Outlook COM window, or an item context's window, to a WinForms owner window. Any
 * exception, a null window, a zero handle or a handle not owned by this process yields null, so
 * callers must handle a missing owner.
 */
using System;
using System.Windows.Forms;
using SelveNor.ItemContainers;

namespace SelveNor.PluginActions
{
    internal class WindowResolver : IWindowResolver
    {
        private readonly IHostInfo _hostInfo;

        public IWin32Window GetNativeWindow(IOutlookItemContext contextWrapper)
        {
            try
            {
                return GetNativeWindowForComWindow(contextWrapper.WindowContext.ComWindow);
            }
            catch
            {
                return null;
            }
        }

        public WindowResolver(IHostInfo hostInfo)
        {
            _hostInfo = hostInfo;
        }

        public IWin32Window GetNativeWindowForComWindow(object comWindow)
        {
            if (comWindow != null)
            {

                var hWnd = IntPtr.Zero;
                try
                {
                    // Handle lookup errors are swallowed and leave the handle at zero, which the
                    // check below turns into null.
                    hWnd = _hostInfo.GetWindowHandle(comWindow);
                }
                catch
                {
                }
                if (hWnd != IntPtr.Zero)
                {
                    // Handles that belong to another process are never wrapped.
                    if (NativeMethods.CheckWindowHandleBelongsToCurrentProcess(hWnd))
                    {
                        return new Win32Window(hWnd);
                    }
                }
            }
            return null;
        }
    }
}

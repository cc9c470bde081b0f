/*
 * Holds host details as settable properties and looks up window handles through injected
 * functions. When a delegate is unset, GetActiveWindowHandle and GetWindowHandle return
 * IntPtr.Zero instead of throwing.
 */
using System;

namespace SelveNor.OutlookModel
{
    internal class HostInfo : IHostInfo
    {
        public bool InlineResponseSupported { get; set; }
        public Func<object, IntPtr> GetWindowHandleDelegate { get; set; }
        public Func<IntPtr> GetActiveWindowHandleDelegate { get; set; }
        public Version HostVersion { get; set; }

        public IntPtr GetActiveWindowHandle()
        {
            return GetActiveWindowHandleDelegate?.Invoke() ?? default;
        }

        public IntPtr GetWindowHandle(object comWindow)
        {
            return GetWindowHandleDelegate?.Invoke(comWindow) ?? default;
        }
    }
}

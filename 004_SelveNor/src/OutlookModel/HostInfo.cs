/*
 * Holds facts about the host application and the delegates that query it; each method calls its
 * delegate when one is assigned and otherwise returns IntPtr.Zero, or null for the email domains,
 * so callers must cope with those empty results.
 */
using System;

namespace SelveNor.OutlookModel
{
    class HostInfo : IHostInfo
    {
        public bool InlineResponseSupported { get; set; }

        public Func<object, IntPtr> GetWindowHandleDelegate { get; set; }

        public Func<IntPtr> GetActiveWindowHandleDelegate { get; set; }

        public Func<string[]> GetDefaultEmailDomainsDelegate { get; set; }

        public Version HostVersion { get; set; }

        public IntPtr GetActiveWindowHandle()
        {
            return GetActiveWindowHandleDelegate?.Invoke() ?? IntPtr.Zero;
        }

        public string[] GetDefaultEmailDomains()
        {
            return GetDefaultEmailDomainsDelegate?.Invoke();
        }

        public IntPtr GetWindowHandle(object comWindow)
        {
            return GetWindowHandleDelegate?.Invoke(comWindow) ?? IntPtr.Zero;
        }
    }
}

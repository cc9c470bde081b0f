/*
 * Host facts: version, inline response support, window handles and default e-mail domains.
 */
using System;

namespace SelveNor
{
    interface IHostInfo
    {
        bool InlineResponseSupported { get; }

        IntPtr GetWindowHandle(object comWindow);

        IntPtr GetActiveWindowHandle();

        Version HostVersion { get; }

        string[] GetDefaultEmailDomains();
    }
}

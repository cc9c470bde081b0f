/*
 * Windows-only static wrappers that read and set the user agent string through NativeMethods,
 * returning the current value as a StringBuilder.
 */
using System.Runtime.Versioning;
using Utils = SelveNor.Utils;

namespace SelveNor.HttpHelpers;

[SupportedOSPlatform("windows")]
public static class HttpsConfigurationServiceWindowsUtils
{
    public static System.Text.StringBuilder UserAgentIE
    {
        [SupportedOSPlatform("windows")]
        get { return NativeMethods.GetUserAgent(); }
    }

    [SupportedOSPlatform("windows")]
    public static void SetUserAgentIE(string value)
    {
        NativeMethods.SetUserAgent(value);
    }
}

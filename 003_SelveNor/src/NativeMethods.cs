using System.Runtime.InteropServices;
using System.Text;

namespace SelveNor
{
    /// <summary>
    /// The Windows API calls of the services layer (shlwapi, urlmon).
    /// </summary>
    internal static class NativeMethods
    {
        private const int URLMON_OPTION_USERAGENT = 0x10000001;

        private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        [DllImport("shlwapi.dll", EntryPoint = "PathIsNetworkPathW", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool PathIsNetworkPathNative(string path);

        [DllImport("urlmon.dll", CharSet = CharSet.Ansi)]
        private static extern int ObtainUserAgentString(int dwOption, StringBuilder userAgent, ref int length);

        [DllImport("urlmon.dll", CharSet = CharSet.Ansi)]
        private static extern int UrlMkSetSessionOption(int dwOption, string buffer, int bufferLength, int reserved);

        /// <summary>Whether Windows counts the path as a network path; no path is one where shlwapi is not there.</summary>
        public static bool PathIsNetworkPath(string path)
        {
            return IsWindows && PathIsNetworkPathNative(path);
        }

        /// <summary>The user agent string that urlmon (Internet Explorer's engine) sends.</summary>
        public static StringBuilder GetUserAgent()
        {
            int length = 512;
            var result = new StringBuilder(length);
            Marshal.ThrowExceptionForHR(ObtainUserAgentString(0, result, ref length));
            return result;
        }

        /// <summary>Sets the user agent string that urlmon sends for this process.</summary>
        public static void SetUserAgent(string value)
        {
            Marshal.ThrowExceptionForHR(UrlMkSetSessionOption(URLMON_OPTION_USERAGENT, value, value.Length, 0));
        }
    }
}

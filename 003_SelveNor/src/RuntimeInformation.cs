namespace SelveNor
{
    /// <summary>
    /// The platform test that the 009 files call with their own <see cref="OSPlatform"/> enum, which knows no other
    /// platform than Windows: this assembly is the .NET Framework (Windows) build, so the .NET Framework it runs on,
    /// Microsoft's or Mono's (with its registry and the credential file store), is its Windows platform.
    /// </summary>
    internal static class RuntimeInformation
    {
        public static bool IsOSPlatform(OSPlatform platform)
        {
            return platform == OSPlatform.Windows;
        }

        /// <summary>WinHTTP (WinHttpHandler) is part of the Windows operating system itself.</summary>
        public static bool HasWinHttp => Environment.OSVersion.Platform == PlatformID.Win32NT;
    }
}

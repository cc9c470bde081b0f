/*
 * Chooses, on Windows, which combinations of TLS protocol flags to try, from the .NET Framework
 * release found in the registry and from the kind of environment running. TrySecurityProtocols is
 * a lazy iterator. It detects the framework, decides whether SystemDefault should be offered
 * first, and then yields narrower and narrower flag sets, widest first. Callers get the candidates
 * in order of preference, and nothing at all when no supported framework is detected.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Linq;
using System.Runtime.Versioning;
using Microsoft.Win32;
using System.Globalization;
using SelveNor.Settings;

namespace SelveNor.HttpHelpers
{
    [SupportedOSPlatform("windows")]
    internal class HttpsConfigurationServiceWindows: HttpsConfigurationService
    {
        /// <summary>
        /// Framework levels told apart by the registry check; Default means the key was missing or
        /// the release number was too low.
        /// </summary>
        private enum DotNetVersion
        {
            Default,
            DotNet45,
            DotNet47,
            DotNet48
        }

        /// <summary>
        /// Opens the registry view that matches the process bitness and maps the Release value to
        /// the highest level it reaches. For example, 461808 is above 460798 but below 528040, so
        /// the result is DotNet47.
        /// </summary>
        private static DotNetVersion DetectInstalledDotNetVersion()
        {
            using (var registryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                       Environment.Is64BitProcess ? RegistryView.Registry64 : RegistryView.Registry32))
            {
                using (var ndpKey = registryKey.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
                {
                    if (ndpKey != null)
                    {
                        // A missing Release value comes back as null, which Convert turns into 0,
                        // so the method falls through to Default.
                        var release = Convert.ToInt32(ndpKey.GetValue("Release"),
                            CultureInfo.InvariantCulture);
                        if (release >= 528040) return DotNetVersion.DotNet48;
                        if (release > 460798) return DotNetVersion.DotNet47;
                        if (release >= 378389) return DotNetVersion.DotNet45;
                    }
                }
            }

            return DotNetVersion.Default;
        }

        public HttpsConfigurationServiceWindows(ISharedSettingsValueProvider sharedSettings, ISettingsProvider settingsProvider, IHttpRequestServiceFactory httpRequestServiceFactory) : base(sharedSettings, settingsProvider, httpRequestServiceFactory)
        {
        }

        protected override IEnumerable<SecurityProtocolTypePrivate> TrySecurityProtocols
        {
            // Being an iterator, this reads the registry again each time the sequence is
            // enumerated.
            get
            {
                var tryTls13 = false;
                var installedFramework = DetectInstalledDotNetVersion();
                Utils.TraceInformation($"Detected CLR version {installedFramework}");
                var runWith47SecurityProtocol = false;

                // DotNet45 has no case here, so both flags stay false and only the two
                // base-derived sets are yielded.
                switch (installedFramework)
                {
                    case DotNetVersion.DotNet48:
                        tryTls13 = true;
                        runWith47SecurityProtocol = true;
                        break;
                    case DotNetVersion.DotNet47:
                        runWith47SecurityProtocol = true;
                        break;
                    case DotNetVersion.Default:
                        // An empty sequence, not even the fallback sets.
                        yield break;
                }

                // Email clients never get SystemDefault offered, whatever the framework.
                if (Utils.EnvironmentInfo.IsEmailClient)
                {
                    runWith47SecurityProtocol = false;
                }

                if (runWith47SecurityProtocol)
                {
                    // SystemDefault can be yielded only on this path. If the original protocol
                    // already is SystemDefault, or the app is not standalone, no SystemDefault
                    // entry is yielded.
                    if (originalSecurityProtocol != SecurityProtocolTypePrivate.SystemDefault &&
                        Utils.EnvironmentInfo.IsStandAloneApplication)
                    {
                        runWith47SecurityProtocol = false;
                        try
                        {
                            // Reads the TargetFramework attribute of the entry assembly; any null
                            // along the chain gives a null name.
                            var frameworkName = (Assembly.GetEntryAssembly()
                                    ?.GetCustomAttributes(typeof(TargetFrameworkAttribute), false)
                                    ?.FirstOrDefault() as TargetFrameworkAttribute)
                                ?.FrameworkName;
                            if (!String.IsNullOrEmpty(frameworkName))
                            {
                                // For ".NETFramework,Version=v4.7.2" the group v is "4.7.2",
                                // giving Major 4 and Minor 7, so the check is true. Names of other
                                // frameworks don't match and leave it false.
                                var match = Regex.Match(frameworkName,
                                    @"\.NETFramework,\s*Version=v?(?<v>\d+(\.\d*)*)");
                                if (match.Success && Version.TryParse(match.Groups["v"].Value, out var version))
                                {
                                    runWith47SecurityProtocol = version.Major == 4 && version.Minor >= 7 ||
                                                                version.Major > 4;
                                }
                            }
                        }
                        catch
                        {
                            // ignored
                        }

                        if (runWith47SecurityProtocol)
                        {
                            yield return SecurityProtocolTypePrivate.SystemDefault;
                        }
                    }
                }

                // Every later candidate keeps the original flags and adds Tls11.
                var baseProtocolWithTls11 = (originalSecurityProtocol.Value != 0
                                                ? originalSecurityProtocol.Value
                                                : 0) |
                                            SecurityProtocolTypePrivate.Tls11;

                if (tryTls13)
                {
                    // Offered only when the DotNet48 level was detected.
                    yield return baseProtocolWithTls11 | SecurityProtocolTypePrivate.Tls12 |
                                 SecurityProtocolTypePrivate.Tls13;
                }

                // Ordered widest first, so Tls12 is tried before the bare base set.
                yield return baseProtocolWithTls11 | SecurityProtocolTypePrivate.Tls12;
                yield return baseProtocolWithTls11;
            }
        }
    }
}

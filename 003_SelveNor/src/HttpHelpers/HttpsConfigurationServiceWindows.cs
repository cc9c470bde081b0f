/*
 * Windows variant that builds the candidate protocols from the installed .NET Framework release,
 * read from the registry, and from the application kind. With no recognised release it offers
 * nothing, so only policy overrides remain. Otherwise it may first offer SystemDefault, then the
 * process's original flags with TLS 1.1 and 1.2 added, plus 1.3 on the newest release. The getter
 * runs each time the base class enumerates it, repeating the registry lookup.
 */
using SelveNor.Settings;
using Microsoft.Win32;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Globalization;
using Utils = SelveNor.Utils;

namespace SelveNor.HttpHelpers;

[SupportedOSPlatform("windows")]
class HttpsConfigurationServiceWindows : HttpsConfigurationService
{
    enum DotNetVersion
    {
        Default,

        DotNet45, // .net 4.5
        DotNet47, // .net 4.7
        DotNet48  // .net 4.8
    }

    static DotNetVersion DetectInstalledDotNetVersion()
    {
        // The registry view matches the process bitness, so a 32-bit process reads the 32-bit
        // view.
        using var ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitProcess ? RegistryView.Registry64 : RegistryView.Registry32);
        using var subkey = ndpKey.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\");
        if (subkey != null)
        {
            // A missing Release value converts to 0 and gives Default, as does a missing key; for
            // example, 500000 is above 460798 but below 528040 and gives DotNet47.
            int version = Convert.ToInt32(subkey.GetValue("Release"), CultureInfo.InvariantCulture);
            if (version >= 528040)
                return DotNetVersion.DotNet48;

            if (version > 460798)
                return DotNetVersion.DotNet47; // TLS 1.2 support

            if (version >= 378389)
                return DotNetVersion.DotNet45; // TLS 1.1 support
        }
        return DotNetVersion.Default;
    }

    public HttpsConfigurationServiceWindows(ISharedSettingsValueProvider sharedSettings, ISettingsProvider settingsProvider,
        IHttpRequestServiceFactory httpRequestServiceFactory)
        : base(sharedSettings, settingsProvider, httpRequestServiceFactory)
    {
    }

    protected override IEnumerable<SecurityProtocolTypePrivate> TrySecurityProtocols
    {
        get
        {
            bool tryTls13 = false;
            var version = DetectInstalledDotNetVersion();
            Utils.TraceInformation($"Detected CLR version {version}");

            bool tryFixedSecurityProtocol = false;

            // DotNet45 sets neither flag and goes straight to the combined list; Default ends the
            // sequence with no candidates.
            switch (version)
            {
                case DotNetVersion.DotNet48:
                    tryTls13 = true;
                    tryFixedSecurityProtocol = true;
                    break;
                case DotNetVersion.DotNet47:
                    tryFixedSecurityProtocol = true;
                    break;
                case DotNetVersion.Default:
                    // Support for specific security protocols is unknown
                    yield break;
            }

            // Email clients are never offered SystemDefault here.
            if (Utils.EnvironmentInfo.IsEmailClient)
                tryFixedSecurityProtocol = false; // The OS setting is used to restrict the connection protocol

            if (tryFixedSecurityProtocol)
            {
                // SystemDefault is offered only to stand-alone applications whose original
                // protocol wasn't already SystemDefault and whose entry assembly targets .NET
                // Framework 4.7 or later.
                if (originalSecurityProtocol != SecurityProtocolTypePrivate.SystemDefault && Utils.EnvironmentInfo.IsStandAloneApplication)
                {
                    tryFixedSecurityProtocol = false;

                    try
                    {
                        // Detect the target framework the entry assembly was built for
                        var fx = Assembly.GetEntryAssembly()
                            ?.GetCustomAttributes(typeof(System.Runtime.Versioning.TargetFrameworkAttribute), false)
                            ?.FirstOrDefault();

                        var frameworkName = (fx as System.Runtime.Versioning.TargetFrameworkAttribute)?.FrameworkName;
                        if (!string.IsNullOrEmpty(frameworkName))
                        {
                            // ".NETFramework,Version=v4.7.2" gives 4.7.2 and is offered, "v4.6.1"
                            // is not, and names that don't match the pattern, or any failure
                            // reading the attribute, leave it unoffered.
                            var f = Regex.Match(frameworkName, @"\.NETFramework,\s*Version=v?(?<v>\d+(\.\d*)*)");
                            if (f.Success && Version.TryParse(f.Groups["v"].Value, out Version? v))
                            {
                                tryFixedSecurityProtocol = (v.Major == 4 && v.Minor >= 7) || v.Major > 4;
                            }
                        }
                    }
                    catch { }

                    if (tryFixedSecurityProtocol)
                        yield return SecurityProtocolTypePrivate.SystemDefault;
                }
            }
            
            // Starts from the original flags (SystemDefault is 0 and adds nothing) and adds TLS
            // 1.1; an original Tls of 192 gives 960, and adding Tls12 gives 4032. The original
            // must already have been captured by EnableSSL, or .Value throws.
            var baseProtocolWithTls11 = (originalSecurityProtocol.Value != SecurityProtocolTypePrivate.SystemDefault ? originalSecurityProtocol.Value : SecurityProtocolTypePrivate.SystemDefault) | SecurityProtocolTypePrivate.Tls11;

            // Candidates go from widest to narrowest, so the richest set is tried first.
            if (tryTls13)
                yield return baseProtocolWithTls11 | SecurityProtocolTypePrivate.Tls12 | SecurityProtocolTypePrivate.Tls13;
            yield return baseProtocolWithTls11 | SecurityProtocolTypePrivate.Tls12;

            // Additionally, try TLS 1.1 alone
            yield return baseProtocolWithTls11;
        }
    }
}

/*
 * Describes the add-in as Outlook's e-mail plug-in, not a stand-alone application, and finds the
 * active window through the host.
 */
using System;
using System.Globalization;
using SelveNor.OutlookModel;
using SelveNor.Services;

namespace SelveNor
{
    /// <summary>
    /// Environment of the add-in: an e-mail client plug-in hosted by Outlook, whose active window is Outlook's.
    /// </summary>
    internal class OutlookEnvironmentInformation : GenericEnvironmentInformation
    {
        private readonly IHostInfo _hostInfo;

        public OutlookEnvironmentInformation(AddinModule module, HostInfo hostInfo)
        {
            _hostInfo = hostInfo;
            IsStandAloneApplication = false;
            IsEmailClient = true;
            EmailClientName = "Outlook";
            // Uses the host's full version when known, else the module's major version formatted
            // with the invariant culture.
            EmailClientVersion = hostInfo?.HostVersion?.ToString() ?? module.HostMajorVersion.ToString(CultureInfo.InvariantCulture);
            HostApplicationOrPluginId = "OutlookPlugin";
            AppVersion = typeof(OutlookEnvironmentInformation).Assembly.GetName().Version;
            AppVersionInformation = AppVersion.ToString();
        }

        protected override IntPtr GetActiveWindowHandle(IntPtr setHandle)
        {
            // An explicit handle wins; otherwise the host's active window is used, or IntPtr.Zero
            // when there is no host info.
            return setHandle != IntPtr.Zero ? setHandle : _hostInfo?.GetActiveWindowHandle() ?? IntPtr.Zero;
        }
    }
}

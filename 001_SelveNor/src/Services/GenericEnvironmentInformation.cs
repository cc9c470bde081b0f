/*
 * Holds environment details as settable properties with plain defaults. The window handle and the
 * version pass through virtual hooks that a subclass can override to supply live values.
 */
using System;

namespace SelveNor.Services
{
    public class GenericEnvironmentInformation : IEnvironmentInformation
    {
        public string AppName { get; set; } = Utils.Messages.ApplicationName;

        private IntPtr _setHandle;
        private Version version;

        public GenericEnvironmentInformation()
        {
            // Insecure HTTPS defaults to off and stand-alone to on unless a caller overrides them.
            AllowInsecureHttps = false;
            IsStandAloneApplication = true;
        }

        public bool IsStandAloneApplication { get; set; }
        public bool AllowInsecureHttps { get; set; }
        public bool VerboseLoggingEnabled { get; set; }
        public bool IsEmailClient { get; set; }
        public string EmailClientName { get; set; }
        public string EmailClientVersion { get; set; }

        protected virtual IntPtr GetActiveWindowHandle(IntPtr setHandle)
        {
            return setHandle;
        }

        public IntPtr ActiveWindowHandle
        {
            // Each read passes the last assigned handle through GetActiveWindowHandle, so an
            // override can replace it.
            get { return GetActiveWindowHandle(_setHandle); }
            set { _setHandle = value; }
        }

        protected virtual Version QueryVersion()
        {
            return new Version(0, 0);
        }

        public Version AppVersion
        {
            // Until a version is assigned, each read calls QueryVersion, whose base result is 0.0;
            // assigning null brings that fallback back.
            get { return version ?? QueryVersion(); }
            set { version = value; }
        }

        public string AppVersionInformation { get; set; }
        public string HostApplicationOrPluginId { get; set; }
    }
}

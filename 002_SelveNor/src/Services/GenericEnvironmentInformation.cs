/*
 * Holds facts about the host environment as settable properties. Two virtual hooks let a subclass
 * compute the active window handle and the application version. The handle getter always passes
 * the stored handle through its hook. The version getter asks its hook only when no version has
 * been set.
 */
using System;

namespace SelveNor.Services
{
	public class GenericEnvironmentInformation : IEnvironmentInformation
	{
		private IntPtr _setHandle;

		public string AppName { get; set; } = Utils.Messages.ApplicationName;

		public GenericEnvironmentInformation()
		{
			// These defaults refuse insecure HTTPS and turn stand-alone mode on unless the host
			// changes them.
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
			get
			{
				// In the base class the hook returns the handle that was last set, or IntPtr.Zero
				// if none was.
				return GetActiveWindowHandle(_setHandle);
			}
			set
			{
				_setHandle = value;
			}
		}

		private Version version;

		protected virtual Version QueryVersion()
		{
			return new Version(0, 0);
		}

		public Version AppVersion
		{
			get
			{
				// With no version set, QueryVersion runs on every read and its result is not
				// stored; the base class returns 0.0.
				return version ?? QueryVersion();
			}
			set
			{
				version = value;
			}
		}

		public string AppVersionInformation { get; set; }

		public string HostApplicationOrPluginId { get; set; }
	}
}

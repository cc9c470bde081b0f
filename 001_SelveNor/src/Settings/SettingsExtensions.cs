/*
 * Reports verbose tracing when the TraceLevel policy setting equals Verbose, ignoring case; any
 * other or missing value gives false.
 */
using System;

namespace SelveNor.Settings
{
	public static class SettingsExtensions
	{
		public static bool IsVerboseSettingsEnabled(this ISharedSettingsValueProvider settingsValueProvider)
		{
			var valueOrDefault = SettingsHelper.GetStringPolicySetting(settingsValueProvider, "TraceLevel");
			return string.Equals(valueOrDefault, "Verbose", StringComparison.OrdinalIgnoreCase);
		}
	}
}

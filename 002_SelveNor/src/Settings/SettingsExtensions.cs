/*
 * Reports whether the "TraceLevel" policy setting, read through SettingsHelper from the given
 * provider, equals "Verbose" in any letter case.
 */
using System;

namespace SelveNor.Settings
{
    /// <summary>
    /// Various extension methods used for settings
    /// </summary>
    public static class SettingsExtensions
    {
        public static bool IsVerboseSettingsEnabled(this ISharedSettingsValueProvider settingsValueProvider)
        {
            return string.Equals(SettingsHelper.GetStringPolicySetting(settingsValueProvider, "TraceLevel"), "Verbose", StringComparison.OrdinalIgnoreCase);
        }
    }
}

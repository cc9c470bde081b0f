/*
 * Shows a logon UI for a settings provider, optionally synchronously, and returns a bool.
 */
using SelveNor.Settings;

namespace SelveNor
{
    public interface ILogonUiHelper
    {
        bool UiShowLogon(ISettingsProvider settingProvider, bool showSynchronous);
    }
}

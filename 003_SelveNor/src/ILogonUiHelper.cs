using SelveNor.Settings;

namespace SelveNor
{
    /// <summary>
    /// Provides logon UI interactions.
    /// </summary>
    public interface ILogonUiHelper
    {
        /// <summary>
        /// The showSynchronous flag selects whether the call waits for the logon UI.
        /// </summary>
        bool UiShowLogon(ISettingsProvider settingProvider, bool showSynchronous);
    }
}

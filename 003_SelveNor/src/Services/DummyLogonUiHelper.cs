/*
 * Logon helper that never shows a logon and always returns false.
 */
using SelveNor.Settings;

namespace SelveNor.Services
{
	class DummyLogonUiHelper : ILogonUiHelper {

		public bool UiShowLogon(ISettingsProvider settingsProvider, bool showSynchronous) {
			return false;
		}

	}

} // end of SelveNor.Services

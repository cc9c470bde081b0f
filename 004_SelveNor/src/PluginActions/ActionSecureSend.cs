/*
 * Turns the current item into a private message and, when the upload processor allows it, sends it
 * right away. FireSecureSend saves preferences with private mode, upload of all attachments and
 * activation switched on, resets cached item state and refreshes the ribbon, then optionally runs
 * a spell check through ComWordEditor before Send. IsSpellCheckingEnabled reads Outlook's spelling
 * option from the current user's registry.
 */
using System;
using Microsoft.Win32;
using System.Globalization;
using SelveNor.ItemContainers;
using SelveNor.OfficeRibbon;
using SelveNor.Settings;

namespace SelveNor.PluginActions
{
    internal class ActionSecureSend
    {
        private readonly UiExecutorHelper _uiExecutorHelper;
        private readonly IHostInfo _hostInfo;
        private readonly IRibbonRefreshController _ribbonRefreshController;
        private readonly ActionServices _actionServices;

        public ActionSecureSend(UiExecutorHelper uiExecutorHelper, IHostInfo hostInfo, IRibbonRefreshController ribbonRefreshController, ActionServices actionServices)
        {
            _uiExecutorHelper = uiExecutorHelper;
            _hostInfo = hostInfo;
            _ribbonRefreshController = ribbonRefreshController;
            _actionServices = actionServices;
        }

        bool IsSpellCheckingEnabled()
        {
            // Requires HostVersion; for version 16.0 the key is
            // Software\Microsoft\Office\16.0\Outlook\Options\Spelling.
            var ver = _hostInfo.HostVersion;
            using (var optKey = Registry.CurrentUser.OpenSubKey(string.Format(CultureInfo.InvariantCulture, @"Software\Microsoft\Office\{0:0}.{1:0}\Outlook\Options\Spelling",
                ver.Major, ver.Minor), false))
            {
                if (optKey != null)
                {
                    // Enabled only when Check exists as a DWORD with a non-zero value; a missing
                    // key or value, or any other value kind, counts as disabled.
                    var oKind = optKey.GetValue("Check") == null ? RegistryValueKind.Unknown : optKey.GetValueKind("Check");
                    var oCheck = Convert.ToInt32(optKey.GetValue("Check", 0), CultureInfo.InvariantCulture);
                    return oKind == RegistryValueKind.DWord && oCheck != 0;
                }
            }

            return false;
        }

        public bool FireSecureSend(IOutlookItemContext itemContext)
        {
            using (var wrapper = _actionServices.ItemWrapperFactory.WrapFromContext(itemContext))
            {
                if (wrapper != null)
                {
                    using (var serializer = wrapper.CreatePreferencesSerializer())
                    {
                        // Without stored preferences, a clone of the defaults is used, so the
                        // shared defaults are not modified.
                        var preferences = serializer.Deserialize() ?? MainLogic.DefaultPreferences.Clone();

                        preferences.PrivateMessageMode = true;
                        preferences.AutoUploadAll = true;
                        preferences.Activated = true;

                        // Saved before the auto-send check, so the item keeps private mode even
                        // when it is not sent here.
                        serializer.Serialize(preferences);

                        _actionServices.ActiveItemProcessor.ResetCache(); // fix AlwaysPrivate issue, activeItem may be cached with new attachment mode
                        _ribbonRefreshController.InvalidateRibbon();
                    }

                    // False means only the preferences changed; true means Send was started, not
                    // that it succeeded.
                    if (_actionServices.UploadFileProcessor.AutoSendOnPrivateMessageMenuAction())
                    {
                        // Spell check runs before Send, and its failures go through
                        // ExecuteAndNotifyError just like Send's.
                        if (IsSpellCheckingEnabled())
                        {
                            _uiExecutorHelper.ExecuteAndNotifyError(() =>
                            {
                                using (var wordEditor = ComWordEditor.Create(itemContext))
                                    wordEditor.CheckSpelling();
                            });
                        }

                        // This will start the send process, which is handled by the same code that handles a normal secure send
                        // This should not throw
                        _uiExecutorHelper.ExecuteAndNotifyError(wrapper.Send);
                        return true;
                    }
                }
            }

            return false;
        }
    }
}

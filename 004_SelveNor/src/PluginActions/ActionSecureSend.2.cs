/*
 * Turns on private-message mode for the open item and, if the upload processor says so, sends it
 * right away. The item's stored preferences, or a clone of the defaults, get private mode,
 * auto-upload and activation set and are saved. Then the active-item cache is reset and the ribbon
 * is invalidated so both show the change. Word's spell check runs before sending when Outlook's
 * spelling option is on. Returns true only when a send was started.
 */
using System;
using System.Globalization;
using SelveNor.ItemContainers;
using SelveNor.OfficeRibbon;
using Microsoft.Win32;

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
            this._uiExecutorHelper = uiExecutorHelper;
            this._hostInfo = hostInfo;
            _ribbonRefreshController = ribbonRefreshController;
            _actionServices = actionServices;
        }

        private bool IsSpellCheckingEnabled()
        {
            var version = this._hostInfo.HostVersion;
            // The key path is built from the host version, opened read-only. For version 16.0 it
            // is Software\Microsoft\Office\16.0\Outlook\Options\Spelling.
            using (var regKey = Registry.CurrentUser.OpenSubKey(string.Format(CultureInfo.InvariantCulture, @"Software\Microsoft\Office\{0:0}.{1:0}\Outlook\Options\Spelling",
                version.Major, version.Minor), false))
            {
                if (regKey != null)
                {
                    // Only a DWORD Check value other than zero counts as enabled. A missing key or
                    // a value of another type gives false.
                    return regKey.GetValueKind("Check") == RegistryValueKind.DWord &&
                           Convert.ToInt32(regKey.GetValue("Check", 0), CultureInfo.InvariantCulture) != 0;
                }
            }
            return false;
        }

        public bool FireSecureSend(IOutlookItemContext itemContext)
        {
            using (var outlookItem = this._actionServices.ItemWrapperFactory.WrapFromContext(itemContext))
	        {
		        if (outlookItem != null)
		        {
			        using (var preferencesSerializer = outlookItem.CreatePreferencesSerializer())
			        {
				        var prefs = preferencesSerializer.Deserialize() ?? MainLogic.DefaultPreferences.Clone();
				        prefs.PrivateMessageMode = true;
				        prefs.AutoUploadAll = true;
				        prefs.Activated = true;
				        preferencesSerializer.Serialize(prefs);
				        this._actionServices.ActiveItemProcessor.ResetCache();
				        this._ribbonRefreshController.InvalidateRibbon();
			        }

			        if (this._actionServices.UploadFileProcessor.AutoSendOnPrivateMessageMenuAction())
			        {
				        if (this.IsSpellCheckingEnabled())
				        {
					        // Spell check runs on the item's Word editor, which is disposed
					        // straight after.
					        this._uiExecutorHelper.ExecuteAndNotifyError(() =>
					        { 
						        using (var wordEditor = ComWordEditor.Create(itemContext))
						        {
							        wordEditor.CheckSpelling();
						        }
					        });
                            
				        }
				        // True is returned once Send has been handed to the helper, whatever its
				        // outcome.
				        this._uiExecutorHelper.ExecuteAndNotifyError(outlookItem.Send);
				        return true;
			        }
		        }
	        }
            return false;
        }
    }
}

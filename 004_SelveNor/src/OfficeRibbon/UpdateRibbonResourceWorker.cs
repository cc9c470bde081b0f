/*
 * Pushes localized, branded text, icons and visibility onto Add-in Express ribbon controls, with
 * one ApplyResources overload per kind of control. Text passes through the shared settings'
 * ApplyBranding before it is assigned. Visibility comes from settings flags, from a command
 * visibility worker, or from whether the ribbon handler finds an action button. When
 * VisibilityOnly is set, the group, menu, split button, button and launcher overloads skip their
 * text and icon assignments. The settings, visibility worker, ribbon handler and localization
 * helper are each created on first use and cached in non-serialized fields.
 */
using System;
using SelveNor.Localization;
using SelveNor.Resources;
using SelveNor.Services.UiServices;
using SelveNor.Settings;
using AddinExpress.MSO;

namespace SelveNor.OfficeRibbon
{
    /// <summary>
    /// Worker class used to apply ribbon element visibility and branding (title, icon, etc).
    /// </summary>
    [Serializable]
    internal class UpdateRibbonResourceWorker
    {
        /// <summary>
        /// These fields are non-serialized, so after deserialization they are null, and each is
        /// re-created by its accessor on next use.
        /// </summary>
        [NonSerialized]
        private RibbonLocalizationHelper _ribbonLocalizationHelper;
        [NonSerialized]
        private SharedSettings _settings;
        [NonSerialized]
        private JaldeTroUiCommandVisibilityWorker visibilityWorker;
        [NonSerialized]
        private ConfigurableRibbonHandler ribbonHandler;
        /// <summary>
        /// IoC for the ribbon localization helper 
        /// </summary>
        [DependencyInjection]
        public RibbonLocalizationHelper RibbonLocalizationHelper
        {
            // Falls back to the class factory only when the field is null, so a value set by
            // injection through the setter takes precedence.
            get => _ribbonLocalizationHelper ?? (_ribbonLocalizationHelper = ClassFactory.Instance.CreatePolicy<RibbonLocalizationHelper>());
            set => _ribbonLocalizationHelper = value;
        }

        /// <summary>
        /// Helper  for ribbon localization resources.
        /// </summary>
        private ILocalization ResourceLocalization => RibbonLocalizationHelper.ResourceLocalization;

        private SharedSettings settings
        {
            get
            {
                // The provider's CurrentSettings is read once, on first access, and the same
                // reference is reused for every later call.
                if (_settings == null)
                    _settings = ClassFactory.Instance.CreatePolicy<ISettingsProvider>().CurrentSettings;
                return _settings;
            }
        }

        private JaldeTroUiCommandVisibilityWorker VisibilityWorker
        {
            // The worker is built from the cached settings, so creating it loads the settings
            // first if needed.
            get => visibilityWorker ?? (visibilityWorker = new JaldeTroUiCommandVisibilityWorker(settings));
        }

        private ConfigurableRibbonHandler RibbonHandler
        {
            get => ribbonHandler ?? (ribbonHandler = ClassFactory.Instance.CreatePolicy<ConfigurableRibbonHandler>());
        }

        /// <summary>
        /// If true, update resource changes ribbon group visibility only.
        /// </summary>
        public bool VisibilityOnly { get; set; }

        public bool ReloadAfterAction { get; set; }

        public void ApplyResources(ADXRibbonGroup group)
        {
            // Caption and tips come from the AddinResources group strings, branded through
            // settings. With VisibilityOnly set, the group is left unchanged.
            if (VisibilityOnly == false)
            {
                group.Caption = settings.ApplyBranding(AddinResources.RibbonGroupCaption);
                group.ScreenTip = settings.ApplyBranding(AddinResources.RibbonGroupScreenTip);
                group.SuperTip = settings.ApplyBranding(AddinResources.RibbonGroupSuperTip);
            }
        }

        public void ApplyResources(ADXRibbonMenu menu)
        {
            if (VisibilityOnly == false)
            {
                // The menu reuses the same caption and tip strings as the ribbon group.
                menu.Caption = settings.ApplyBranding(AddinResources.RibbonGroupCaption);
                menu.ScreenTip = settings.ApplyBranding(AddinResources.RibbonGroupScreenTip);
                menu.SuperTip = settings.ApplyBranding(AddinResources.RibbonGroupSuperTip);
            }
        }

        /// <summary>
        /// Create the localized ribbon captions for security/expiry dropdowns.
        /// </summary>
        /// <param name="option"></param>
        /// <returns></returns>
        public string GetCaption(SecureOption option)
        {
            string result;
            // Maps each secure option to its message text. For example, TryDomainAccess yields
            // SelectSecure_Option21_SelectedAndDomain before branding.
            switch (option)
            {
                case SecureOption.AnyOneMightNotAuthenticate:
                    result = Messages.SelectSecure_Option3_AnyAuthenticated; // Any authenticated users
                    break;
                case SecureOption.Anyone:
                    result = Messages.SelectSecure_Option4_Anyone; // Anyone
                    break;
                case SecureOption.TryDomainAccess:
                    result = Messages.SelectSecure_Option21_SelectedAndDomain; // Chosen and domain users 
                    break;
                case SecureOption.DomainAccessOnly:
                    result = Messages.SelectSecure_Option2_SelectedAndLocal; // Chosen and local domain users 
                    break;
                case SecureOption.Selected:
                    result = Messages.SelectSecure_Option1_SelectedOnly; // Selected only 
                    break;
                default:
                    // Display unknown options as raw data
                    result = option.ToString();
                    break;
            }

            // Branding is applied to every result, including the raw enum name used for an unknown
            // option.
            return settings.ApplyBranding(result);
        }

        /// <summary>
        /// These static lookups serve the button and launcher overloads. Any command not listed
        /// throws NotImplementedException, so a new command needs a case in the caption, screen
        /// tip, super tip and icon switches.
        /// </summary>
        private static string GetCaption(JaldeTroUiCommand cmd)
        {
            switch (cmd)
            {
                case JaldeTroUiCommand.SecureAttach:
                    return ButtonCaptions.SecureAttachCaption;
                case JaldeTroUiCommand.AttachFolder:
                    return ButtonCaptions.AttachFolderCaption;
                case JaldeTroUiCommand.SecureAttachAll:
                    return ButtonCaptions.SecureAttachAllCaption;
                case JaldeTroUiCommand.OpenOptions:
                    return ButtonCaptions.OptionsLauncherCaption;
                case JaldeTroUiCommand.ResendFiles:
                    return ButtonCaptions.ResendFilesCaption;
                case JaldeTroUiCommand.SecureSend:
                    return ButtonCaptions.SecureSendCaption;
                case JaldeTroUiCommand.SendFileRequest:
                    return ButtonCaptions.FileRequestCaption;
                default:
                    throw new NotImplementedException();
            }
        }

        private static string GetScreenTip(JaldeTroUiCommand cmd)
        {
            switch (cmd)
            {
                case JaldeTroUiCommand.SecureAttach:
                    return ButtonCaptions.SecureAttachScreenTip;
                case JaldeTroUiCommand.AttachFolder:
                    return ButtonCaptions.AttachFolderScreenTip;
                case JaldeTroUiCommand.SecureAttachAll:
                    return ButtonCaptions.SecureAttachAllScreenTip;
                case JaldeTroUiCommand.OpenOptions:
                    return ButtonCaptions.OptionsLauncherScreenTip;
                case JaldeTroUiCommand.ResendFiles:
                    return ButtonCaptions.ResendFilesScreenTip;
                case JaldeTroUiCommand.SecureSend:
                    return ButtonCaptions.SecureSendScreenTip;
                case JaldeTroUiCommand.SendFileRequest:
                    return ButtonCaptions.FileRequestScreenTip;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Unlike the other lookups, this is an instance method because it reads icons through the
        /// localization helper. SecureAttach instead uses the icon returned by
        /// ButtonCaptions.CreateAppIcon.
        /// </summary>
        private object GetIcon(JaldeTroUiCommand cmd)
        {
            switch (cmd)
            {
                case JaldeTroUiCommand.SecureAttach:
                    return ButtonCaptions.CreateAppIcon();
                case JaldeTroUiCommand.AttachFolder:
                    return ResourceLocalization.GetObject("action_upload_folder");
                case JaldeTroUiCommand.SecureAttachAll:
                    return ResourceLocalization.GetObject("action_upload_file");
                case JaldeTroUiCommand.OpenOptions:
                    return ResourceLocalization.GetObject("action_setup");
                case JaldeTroUiCommand.ResendFiles:
                    return ResourceLocalization.GetObject("action_resend_files");
                case JaldeTroUiCommand.SecureSend:
                    return ResourceLocalization.GetObject("action_secure_send");
                case JaldeTroUiCommand.SendFileRequest:
                    return ResourceLocalization.GetObject("action_insert_file_request");
                default:
                    throw new NotImplementedException();
            }
        }

        private static string GetSuperTip(JaldeTroUiCommand cmd)
        {
            switch (cmd)
            {
                case JaldeTroUiCommand.SecureAttach:
                    return ButtonCaptions.SecureAttachSuperTip;
                case JaldeTroUiCommand.AttachFolder:
                    return ButtonCaptions.AttachFolderSuperTip;
                case JaldeTroUiCommand.SecureAttachAll:
                    return ButtonCaptions.SecureAttachAllSuperTip;
                case JaldeTroUiCommand.OpenOptions:
                    return ButtonCaptions.OptionsLauncherSuperTip;
                case JaldeTroUiCommand.ResendFiles:
                    return ButtonCaptions.ResendFilesSuperTip;
                case JaldeTroUiCommand.SecureSend:
                    return ButtonCaptions.SecureSendSuperTip;
                case JaldeTroUiCommand.SendFileRequest:
                    return ButtonCaptions.FileRequestSuperTip;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Copies glyph, built-in image, caption and tips from the action button that the ribbon
        /// handler matches to this split button. When no match is found the button is hidden. When
        /// VisibilityOnly is set, only visibility is updated.
        /// </summary>
        public void ApplyResources(ADXRibbonSplitButton button)
        {
            var visible = false;
            var ab = RibbonHandler.PickActionButton(button);
            if (ab != null)
            {
                if (VisibilityOnly == false)
                {
                    button.Glyph = ab.Glyph;
                    button.ImageMso = ab.ImageMso;
                    button.Caption = ab.Caption;
                    button.ScreenTip = ab.ScreenTip;
                    button.SuperTip = ab.SuperTip;
                }

                visible = true;
            }

            // Visibility is assigned on every call, so a button that was visible is hidden again
            // once the handler stops returning an action button.
            button.Visible = visible;
        }

        public void ApplyResources(ADXRibbonGallery gallery, JaldeTroGalleryType galleryType)
        {
            // The security selector shows only when settings allow changing secure options. The
            // attach-all override gallery shows unless the setting hides it, and it receives its
            // branded caption whether or not VisibilityOnly is set. Other gallery types are left
            // as they are.
            switch (galleryType)
            {
                case JaldeTroGalleryType.SecuritySelector:
                    gallery.Visible = settings.AllowChangeSecureOptions;
                    break;
                case JaldeTroGalleryType.ManualOverrideAttachAll:
                    gallery.Visible = !settings.HideManualOverrideAttachAll;
                    gallery.Caption = settings.ApplyBranding(ButtonCaptions.SecureAttachAllCaption);
                    break;
                default:
                    break;
            }
        }

        public void ApplyResources(ADXRibbonCheckBox checkbox, SelveNorCheckboxType checkboxType)
        {
            switch (checkboxType)
            {
                case SelveNorCheckboxType.RequireAuthentication:
                    checkbox.Visible = settings.AllowChangeSecureOptions;
                    break;
                case SelveNorCheckboxType.PrivateMessage:
                    // Non-short-circuit OR of two booleans: the checkbox shows when either the
                    // private message flag or the secure send API flag is on.
                    checkbox.Visible = settings.ApiEnablePrivateMessage | settings.ApiEnableSecureSend;
                    break;
                default:
                    break;
            }
        }

        public void ApplyResources(ADXRibbonDropDown dropDown, SelveNorDropDownType dropDownType)
        {
            // The download selector is hidden when setting download counts is disabled. The expiry
            // selector follows the attachment expiration permission.
            switch (dropDownType)
            {
                case SelveNorDropDownType.DownloadSelector:
                    dropDown.Visible = !settings.DisableSetDownloadCount;
                    break;
                case SelveNorDropDownType.ExpirySelector:
                    dropDown.Visible = settings.AllowChangeAttachmentDateExpiration;
                    break;
                default:
                    break;
            }
        }

        public void ApplyResources(ADXRibbonButton button, JaldeTroUiCommand cmd)
        {
            if (VisibilityOnly == false)
            {
                // For an unmapped command, GetCaption throws before any property of the button has
                // been changed.
                button.Caption = settings.ApplyBranding(GetCaption(cmd));
                button.ScreenTip = settings.ApplyBranding(GetScreenTip(cmd));
                button.SuperTip = settings.ApplyBranding(GetSuperTip(cmd));
                button.Glyph = GetIcon(cmd);
            }

            // A null from the visibility worker means it has no rule for the command, so the
            // button falls back to visible. This runs whether or not VisibilityOnly is set.
            button.Visible = VisibilityWorker.GetVisibility(cmd) ?? true; // use default button visibility
        }

        /// <summary>
        /// The options dialog launcher borrows the OpenOptions command's screen tip and super tip;
        /// nothing else on it is set here.
        /// </summary>
        public void ApplyResources(ADXRibbonDialogBoxLauncher launcher)
        {
            if (VisibilityOnly == false)
            {
                launcher.ScreenTip = settings.ApplyBranding(GetScreenTip(JaldeTroUiCommand.OpenOptions));
                launcher.SuperTip = settings.ApplyBranding(GetSuperTip(JaldeTroUiCommand.OpenOptions));
            }
        }

        /// <summary>
        /// Passes text through the cached settings' branding, so callers can brand strings the same
        /// way the ribbon controls are branded.
        /// </summary>
        public string ApplyBranding(string value)
        {
            return settings.ApplyBranding(value);
        }
    }
}

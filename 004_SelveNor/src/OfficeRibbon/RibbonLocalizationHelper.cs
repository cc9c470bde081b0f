/*
 * Maps a tri-state auto-upload preference, and a few fixed keys, to localized icons and strings.
 * All lookups go through one localization object for the AddinStrings resource type, which is
 * fetched from the localization factory on first use and then cached.
 */
using System;
using AddinExpress.MSO;
using SelveNor.Localization;
using SelveNor.Resources;

namespace SelveNor.OfficeRibbon
{
    /// <summary>
    /// Helper for ribbon resource localization
    /// </summary>
    internal class RibbonLocalizationHelper
    {
        [NonSerialized]
        private ILocalization resourceLocalization;
        /// <summary>
        /// The object is created on first access and reused after that. The field is
        /// non-serialized, so a deserialized copy fetches it again.
        /// </summary>
        public ILocalization ResourceLocalization =>
            resourceLocalization ?? (resourceLocalization = LocalizationFactory.Instance.GetLocalization(typeof(AddinStrings)));

        public object GetAutoUploadPreferenceIcon(bool? isOn)
        {
            // A null preference means no explicit choice, so the default icon is shown; true and
            // false pick the on and off icons.
            if (!isOn.HasValue)
                return ResourceLocalization.GetObject("preference_secure_default");
            if (isOn.Value)
                return ResourceLocalization.GetObject("preference_secure_on");
            return ResourceLocalization.GetObject("preference_secure_off");
        }

        public string GetAutoUploadPreferenceCaption(bool? isOn)
        {
            if (!isOn.HasValue)
                return ResourceLocalization.GetString("UseDefaultSettings");
            return ResourceLocalization.GetString(isOn.Value ? "SetToOn" : "SetToOff");
        }

        public string RibbonCheckboxRequireAuthenticationCaption =>
            ResourceLocalization.GetString("RibbonCheckboxRequireAuthenticationCaption");

        public string NoLimit => ResourceLocalization.GetString("NoLimit");
        public string ExpiresInDays => ResourceLocalization.GetString("ExpiresInDays");
        public string ExpiresInOneDay => ResourceLocalization.GetString("ExpiresInOneDay");
    }
}

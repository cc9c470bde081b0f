using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SelveNor.Settings
{
    /// <summary>
    /// This class manages the settings for the current request and applies
    /// the UI culture derived from them.
    /// </summary>
    internal class SettingsLoader : ISettingsLoader
    {
        private readonly ISettingsProvider _defaultProvider;
        private readonly ICultureManager _cultureManager;
        private SharedSettings _settings;

        public SettingsLoader(ISettingsProvider settingsProvider, ICultureManager cultureManager)
        {
            _defaultProvider = settingsProvider;
            _cultureManager = cultureManager;
        }

        /// <summary>
        /// this property is used to get the settings. On first access the settings
        /// are loaded from the settings provider and the UI culture is applied.
        /// </summary>
        public SharedSettings Settings
        {
            get
            {
                // The load is lazy and has no lock, so concurrent first access may load twice and
                // apply the culture twice.
                if (_settings == null)
                {
                    _settings = _defaultProvider.CurrentSettings;
                    // This runs after the field is assigned, because SetUiCulture reads Settings.
                    // Assigning it later would recurse back into this getter.
                    SetUiCulture();
                }

                return _settings;
            }
            set
            {
                _settings = value;
                // Assigning null here makes SetUiCulture reload from the provider through the
                // getter.
                SetUiCulture();
            }
        }

        /// <summary>
        /// Set the language Id in the current and the provided settings
        /// and apply the resulting UI culture
        /// </summary>
        /// <param name="value"></param>
        /// <param name="settings"></param>
        public void SetLanguageId(string value, SharedSettings settings)
        {
            bool languageChanged = this.Settings.LanguageId != value;
            if (settings != null)
            {
                // The given settings object is updated whether or not it is the current one. The
                // culture is only reapplied when the current settings actually change.
                settings.LanguageId = value;
            }

            if (languageChanged)
            {
                this.Settings.LanguageId = value;
                SetUiCulture();
            }
        }

        public event EventHandler CultureChanged;

        /// <summary>
        /// Set the UICulture based on the language ID. If none is set, or it cannot be used,
        /// the current culture is used as the UI culture.
        /// </summary>
        public void SetUiCulture()
        {
            string languageId = Settings.LanguageId;
            // The old UI culture name is captured first so that CultureChanged fires only when the
            // name really changes.
            string existingUICultureName = _cultureManager.CurrentUICulture.Name;
            CultureInfo requestCulture = _cultureManager.CurrentCulture;
            CultureInfo resultCulture = requestCulture;
            if (!string.IsNullOrEmpty(languageId))
            {
                //If the culture is defaulted to a language that's not region specific use the current culture's locale
                //This handles corner cases like when the UI culture is left at default, and the application is running on an EN/CA machine.  
                //We don't want to set the CurrentUICulture to the "Neutral" "EN" CultureInfo.
                if (!checkForNeutralCultureId.IsMatch(languageId) || resultCulture.TwoLetterISOLanguageName != languageId)
                {
                    try
                    {
                        CultureInfo newCI = _cultureManager.GetCultureInfo(languageId);
                        //If the default culture is a language-only culture (netural culture), but is the same language as the current culture
                        // we want to use the current culture as the base of our UICulture so that sub calls, like DateTime.ToString() which don't specify culture to use get the right formatting.
                        //For example, if I am running EN-CA, and the UI is defaulted to EN, I want the DateTime.ToString() to return EN-CA format, not EN-US
                        if (!(newCI.IsNeutralCulture && !requestCulture.IsNeutralCulture && newCI.TwoLetterISOLanguageName == requestCulture.TwoLetterISOLanguageName))
                        {
                            resultCulture = newCI;
                        }
                    }
                    catch (System.Globalization.CultureNotFoundException)
                    {
                        // if the culture is unsupported we get a CultureNotFoundException
                        // fall back to the default language and allow the language to be changed again
                        Settings.LanguageId = string.Empty;
                        // The language is cleared and language changes are unlocked again. The UI
                        // culture then falls back to the current culture.
                        Settings.DisallowChangeLanguageId = false;
                    }
                }
            }

            _cultureManager.CurrentUICulture = resultCulture;

            // The event is skipped when the culture name is unchanged.
            if (_cultureManager.CurrentUICulture.Name != existingUICultureName && CultureChanged is not null)
            {
                CultureChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// This matches a single run of word characters, such as "en". Ids with a hyphen, such as
        /// "en-CA", do not match.
        /// </summary>
        private static Regex checkForNeutralCultureId = new Regex("^\\w+$");
    }
}

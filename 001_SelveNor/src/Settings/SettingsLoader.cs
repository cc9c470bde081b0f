namespace SelveNor.Settings
{
	using System;
	using System.Globalization;
	using System.Text.RegularExpressions;

	internal class SettingsLoader : ISettingsLoader
	{
		/// <summary>
		/// Matches a single word without a region part, e.g. "en" but not "en-GB".
		/// </summary>
		private static Regex checkForNeutralCultureId = new Regex("^\\w+$");

		private readonly ISettingsProvider _defaultProvider;
		private readonly ICultureManager _cultureManager;

		private SharedSettings _settings;

		public SettingsLoader(ISettingsProvider settingsProvider, ICultureManager cultureManager)
		{
			this._defaultProvider = settingsProvider;
			this._cultureManager = cultureManager;
		}

		public event EventHandler CultureChanged;

		/// <summary>
		/// Gets the sharedSettings object.
		/// May be old (not up to date) if settings have been changed by another process!
		/// Also set the UI culture according to the langugage setting
		/// </summary>
		public SharedSettings Settings
		{
			get
			{
				// The settings are loaded lazily on first access, and the UI culture is applied at
				// the same moment.
				if (this._settings == null)
				{
					this._settings = this._defaultProvider.CurrentSettings;
					this.SetUiCulture();
				}
				return this._settings;
			}

			set
			{
				this._settings = value;
				this.SetUiCulture();
			}
		}

		public void SetLanguageId(string value, SharedSettings settings)
		{
			// The passed settings object is updated separately, since it may be a different
			// instance from the loaded one.
			bool languageChanged = this.Settings.LanguageId != value;
			if (settings != null) settings.LanguageId = value;
			// Culture work happens only when the id actually changes.
			if (languageChanged)
			{
				this.Settings.LanguageId = value;
				this.SetUiCulture();
			}
		}

		/// <summary>
		/// Will set the UI culture according to the language setting (and revert to
		/// system language if not set or invalid). Also validates and removes any
		/// invalid langauge value that was set (so GUI will also display correctly).
		/// </summary>
		public void SetUiCulture()
		{
			// Reading Settings here can trigger the lazy load, which calls back into this method
			// once.
			var forcedLanguageId = this.Settings.LanguageId;
			string oldCultureName = _cultureManager.CurrentUICulture.Name;
			var currentCulture = _cultureManager.CurrentCulture;
			var newCulture = currentCulture;

			if (!string.IsNullOrEmpty(forcedLanguageId))
			{
				// If it's a two-letter language id that equals the currently selected
				// primary language, keep the current culture
				bool useForcedLanguage = !checkForNeutralCultureId.IsMatch(forcedLanguageId) || newCulture.TwoLetterISOLanguageName != forcedLanguageId;
				if (useForcedLanguage)
				{
					bool languageWasInvalid = false;
					try
					{
						CultureInfo forcedCulture = _cultureManager.GetCultureInfo(forcedLanguageId);
						if (forcedCulture == null)
						{
							// Invalid language id sent to .GetCultureInfo; may happen if someone
							// has messed up the registry, and the tested language is not installed
							languageWasInvalid = true;
						}
						else if (!forcedCulture.IsNeutralCulture || currentCulture.IsNeutralCulture ||
							forcedCulture.TwoLetterISOLanguageName != currentCulture.TwoLetterISOLanguageName)
						{
							// only use forced CultureInfo if it's a specific culture OR
							// if the forced two-letter culture is the same as the current culture
							// (to avoid setting e.g. 'en-US' as the culture info, if 'en'.
							// We want en-GB as the culture info, if the computers culture is en-GB.
							newCulture = forcedCulture;
						}
					}
					catch (CultureNotFoundException)
					{
						languageWasInvalid = true;
					}

					if (languageWasInvalid)
					{
						// remove the setting, it's invalid
						this.Settings.LanguageId = "";
						// The lock is lifted as well, so the user can pick a valid language again.
						this.Settings.DisallowChangeLanguageId = false;
					}
				}
			}

			// Set resulting culture info object as ui culture even if it's the same as the current culture
			// (to ensure the current culture is the culture info instance used as ui culture)
			_cultureManager.CurrentUICulture = newCulture;

			// notify if changed
			if (_cultureManager.CurrentUICulture.Name != oldCultureName)
				this.CultureChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}

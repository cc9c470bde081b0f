/*
 * Holds one window's cached item preferences together with a flag for whether the item has secure
 * attachments. Setting that flag restarts a stopwatch, and NeedRefreshFlag turns true three
 * seconds later, so ActiveItemProcessor knows when to re-read it.
 */
using System;
using System.Diagnostics;

namespace SelveNor.ActiveItemProcessing
{
    internal class ActiveItemPreferenceCache
    {
        private readonly Stopwatch timerRefreshSecured = Stopwatch.StartNew();
        private bool anySecured;

        public object WindowContext { get; set; }

        public OutlookItemPreferences Preferences { get; set; }

        public bool AnySecuredAttachments
        {
            get { return anySecured; }
            set
            {
                anySecured = value;
                timerRefreshSecured.Restart();
            }
        }
        public bool NeedRefreshFlag => timerRefreshSecured.Elapsed >= TimeSpan.FromSeconds(3);

        /// <summary>
        /// Writes the result into Preferences.Activated as a side effect. Preferences must not be
        /// null here.
        /// </summary>
        public bool DetectShowExtendedPreferences()
        {
            bool result = DetectShowExtendedPreferencesInner;
            Preferences.Activated = result;
            return result;
        }

        /// <summary>
        /// True when the item has secured attachments or auto-upload-all is on, or when any of the
        /// five expiry, privacy or option values differs from the global defaults.
        /// </summary>
        private bool DetectShowExtendedPreferencesInner
        {
            get
            {
                var preferences = Preferences;
                if (AnySecuredAttachments
                    || preferences.AutoUploadAll == true)
                {
                    return true;
                }

                OutlookItemPreferences defaultPreferences = MainLogic.DefaultPreferences;

                if (preferences.ExpiresAfterDays != defaultPreferences.ExpiresAfterDays
                    || preferences.ExpiresAfterDownloads != defaultPreferences.ExpiresAfterDownloads
                    || preferences.PrivateMessageMode != defaultPreferences.PrivateMessageMode
                    || preferences.SelectedSecureOption != defaultPreferences.SelectedSecureOption
                    || preferences.SelectedAnyone != defaultPreferences.SelectedAnyone)
                {
                    return true;
                }

                return false;
            }
        }
        
        public SelveNor.Settings.SharedSettings Settings { get; set; }
        public ComboDurationItemHelper DownloadCountCombo { get; set; }
        public ComboDurationItemHelper DaysExpirationCombo { get; set; }
    }
}

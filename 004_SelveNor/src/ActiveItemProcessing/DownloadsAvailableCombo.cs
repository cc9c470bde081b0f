/*
 * Drives the ribbon combo for the download count, mirroring the days combo: count, selected index
 * and value come from a ComboDurationItemHelper cached on the active item. With
 * DisableSetDownloadCount set, the combo shows one entry, the resolved default count. The chosen
 * entry's value is written to the item's ExpiresAfterDownloads preference.
 */
using SelveNor.Settings;

namespace SelveNor.ActiveItemProcessing
{
    class DownloadsAvailableCombo : IRibbonComboController
    {
        private readonly ISettingsProvider _settingsProvider;
        private readonly ActiveItemProcessor _activeItemProcessor;

        public int MaxItemsCount { get; set; } = 10;

        public DownloadsAvailableCombo(ISettingsProvider settingsProvider, ActiveItemProcessor activeItemProcessor)
        {
            _activeItemProcessor = activeItemProcessor;
            _settingsProvider = settingsProvider;
        }

        /// <summary>
        /// Editing is allowed unless the settings disable it, checked against live settings on each
        /// call rather than the cached copy.
        /// </summary>
        public bool CanBeEdited => !_settingsProvider.CurrentSettings.DisableSetDownloadCount;

        public int GetItemsCount(object context, OutlookItemContext itemContext)
        {
            if (CanBeEdited)
            {
                var comboHelper = GetComboHelper(context, itemContext);
                if (comboHelper != null)
                {
                    return comboHelper.Count;
                }
            }

            return 1;
        }

        public int GetSelectedIndex(object context, OutlookItemContext itemContext)
        {
            if (CanBeEdited)
            {
                var comboHelper = GetComboHelper(context, itemContext);
                if(comboHelper != null)
                {
                    return comboHelper.SelectedIndex;
                }
            }

            return 0;
        }

        public int GetItemValueAtIndex(object context, OutlookItemContext itemContext, int index)
        {
            if (CanBeEdited)
            {
                var comboHelper = GetComboHelper(context, itemContext);
                if (comboHelper != null)
                {
                    return comboHelper[index];
                }
            }

            // Returned for every index when editing is off, matching the single entry
            // GetItemsCount reports.
            return _settingsProvider.CurrentSettings.DefaultExpirationDownloadCountResolved;
        }

        private ComboDurationItemHelper GetComboHelper(object context, OutlookItemContext itemContext)
        {
            ActiveItemPreferenceCache cache = _activeItemProcessor.GetActiveItemCache(context, itemContext);
            if (cache.DownloadCountCombo == null)
            {
                if (cache.Settings == null)
                {
                    cache.Settings = _settingsProvider.CurrentSettings;
                }

                // The minimum is 0, or 1 when RequireExpirationDownload is set, which drops the 0
                // anchor. A maximum of 0 or less means unbounded. E.g. min 1, max 5, current 3
                // lists 1 to 5 with index 2.
                cache.DownloadCountCombo = new ComboDurationItemHelper(cache.Settings.RequireExpirationDownload ? 1 : 0, cache.Settings.MaxExpirationDownloadCount > 0 ? cache.Settings.MaxExpirationDownloadCount : int.MaxValue, cache.Preferences?.ExpiresAfterDownloads ?? cache.Settings.DefaultExpirationDownloadCountResolved, MaxItemsCount, 0, 1, 3, 5, 10);
            }

            var comboHelper = cache.DownloadCountCombo;

            if(cache.Preferences != null)
            {
                comboHelper.SetSelectedIndexByValue(cache.Preferences.ExpiresAfterDownloads);
            }

            return comboHelper;
        }

        public void SetSelectedIndex(object context, OutlookItemContext itemContext, int selectedIndex)
        {
            int actualValue = GetItemValueAtIndex(context, itemContext, selectedIndex);
            // Unlike the days combo, the value is stored without raising it to any minimum.
            _activeItemProcessor.UpdateCurrentItem(context, itemContext, p => p.ExpiresAfterDownloads = actualValue);
        }
    }
}

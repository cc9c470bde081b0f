/*
 * Drives the ribbon's days-until-expiry combo, answering count, selected index and value per
 * position from a ComboDurationItemHelper cached on the active item. When editing is off it shows
 * a single entry, the settings' default days. The helper is built once per item cache and
 * afterwards only re-selected from the item's preferences. A chosen index is turned back into days
 * and written to the item.
 */
using System;
using SelveNor.Settings;

namespace SelveNor.ActiveItemProcessing
{
    class DaysExpirationCombo : IRibbonComboController
    {
        private readonly ISettingsProvider _settingsProvider;
        private readonly ActiveItemProcessor _activeItemProcessor;

        public int MaxItemsCount { get; set; } = 10;

        public DaysExpirationCombo(ISettingsProvider settingsProvider, ActiveItemProcessor activeItemProcessor)
        {
            _activeItemProcessor = activeItemProcessor;
            _settingsProvider = settingsProvider;
        }

        /// <summary>
        /// Read from live settings on every call, while the helper's bounds come from the settings
        /// captured in the item cache.
        /// </summary>
        public bool CanBeEdited => _settingsProvider.CurrentSettings.AllowChangeAttachmentDateExpiration;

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
                if (comboHelper != null)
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

            return _settingsProvider.CurrentSettings.DefaultDaysExpiration;
        }

        private ComboDurationItemHelper GetComboHelper(object context, OutlookItemContext itemContext)
        {
            ActiveItemPreferenceCache cache = _activeItemProcessor.GetActiveItemCache(context, itemContext);
            if (cache.DaysExpirationCombo == null)
            {
                if (cache.Settings == null)
                {
                    cache.Settings = _settingsProvider.CurrentSettings;
                }

                // The range is 1 to MaxDateExpiration, unbounded when that is unset. The start
                // value is the item's days or the default, at least 1, with 1, 7 and 14 offered as
                // anchors.
                cache.DaysExpirationCombo = new ComboDurationItemHelper(1, cache.Settings.MaxDateExpiration ?? int.MaxValue, Math.Max(1, cache.Preferences?.ExpiresAfterDays ?? cache.Settings.DefaultDaysExpiration), MaxItemsCount, 1, 7, 14);
            }

            var comboHelper = cache.DaysExpirationCombo;

            // Re-selects on each access, so a preference changed since the helper was built is
            // shown.
            if(cache.Preferences != null)
            {
                comboHelper.SetSelectedIndexByValue(cache.Preferences.ExpiresAfterDays);
            }

            return comboHelper;
        }

        public void SetSelectedIndex(object context, OutlookItemContext itemContext, int selectedIndex)
        {
            int actualValue = GetItemValueAtIndex(context, itemContext, selectedIndex);
            // A value below 1, such as a default of 0 returned when editing is off, is raised to
            // 1.
            if (actualValue < 1)
            {
                actualValue = 1;
            }

            _activeItemProcessor.UpdateCurrentItem(context, itemContext, p => p.ExpiresAfterDays = actualValue);
        }
    }
}

/*
 * Maps the secure-sharing options that the shared settings allow onto positions in a selector list
 * and keeps the two in step. Init rebuilds an index-to-option dictionary and a matching list of
 * display texts, pushes the texts to the selector, and then restores a selection. It first tries
 * the option chosen before the rebuild, then the first preferred default that is present, then
 * index 0. GetSelectedOption and SelectOption translate between the selector's SelectedIndex and
 * an option through the dictionary, so they only give results after Init has filled it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelveNor.Settings;
using SelveNor.Wcf;
using SelveNor.WinUI.Skins;


namespace SelveNor
{
    internal class SkinListSelectorSecureOptions
    {
        private readonly ISkinListSelector _selector;
        /// <summary>
        /// Keys are list positions assigned in insertion order from 0, so a key equals the item's
        /// index in comboItems and in the selector.
        /// </summary>
        private Dictionary<int, SecureOption> options = new Dictionary<int, SecureOption>();
        private List<string> comboItems = new List<string>();

        public SkinListSelectorSecureOptions(ISkinListSelector selector)
        {
            _selector = selector;
        }

        public SecureOption? GetSelectedOption()
        {
            // Returns null when there is no selector or the current index is not a key, for
            // example -1 or any index before Init has run.
            if (_selector != null && options.ContainsKey(_selector.SelectedIndex))
                return options[_selector.SelectedIndex];
            else
                return null;
        }

        public bool SelectOption(SecureOption option)
        {
            if (_selector != null)
            {
                // Ordering by key makes the lowest index win if an option appears more than once.
                // When the option is absent, the selection is left unchanged and false is
                // returned.
                foreach (var item in options.OrderBy(k => k.Key))
                {
                    if (item.Value == option)
                    {
                        _selector.SelectedIndex = item.Key;
                        return true;
                    }
                }
            }
            return false;
        }

        public void SetDefaultOption()
        {
            if (_selector != null)
                _selector.SelectedIndex = 0;
        }

        private void AddOption(SecureOption option)
        {
            // Using Count as the key keeps keys contiguous from 0 and aligned with the text added
            // to comboItems just below.
            options.Add(options.Count, option);
            switch (option)
            {
                case SecureOption.SpecifiedRecipientsOnly:
                    comboItems.Add(Messages.SelectSecure_Option1_SelectedOnly);
                    break;
                case SecureOption.SpecifiedRecipientsAndLocal:
                    comboItems.Add(Messages.SelectSecure_Option2_SelectedAndLocal);
                    break;
                case SecureOption.SpecifiedRecipientsAndDomains:
                    comboItems.Add(Messages.SelectSecure_Option21_SelectedAndDomain);
                    break;
                case SecureOption.AnyoneWithAuthentication:
                    comboItems.Add(Messages.SelectSecure_Option3_AnyAuthenticated);
                    break;
                case SecureOption.Anyone:
                    comboItems.Add(Messages.SelectSecure_Option4_Anyone);
                    break;
                default:
                    throw new NotSupportedException(option.ToString());
            }
        }

        public void Init(SharedSettings settings)
        {
            // Read before the lists are cleared so that the user's choice can be restored if the
            // new settings still allow it.
            SecureOption? current = GetSelectedOption();

            // init combo items
            options.Clear();
            comboItems.Clear();

            // The order of these checks fixes the display order and therefore each option's index.
            if (settings.CanUseSpecifiedRecipients)
                AddOption(SecureOption.SpecifiedRecipientsOnly);

            if (settings.CanUseSpecifiedRecipientsAndLocal)
                AddOption(SecureOption.SpecifiedRecipientsAndLocal);

            if (settings.CanUseSpecifiedRecipientsAndDomains)
                AddOption(SecureOption.SpecifiedRecipientsAndDomains);

            if (settings.CanUseAnyoneWithAuthentication)
                AddOption(SecureOption.AnyoneWithAuthentication);

            if (settings.CanUseAnyone)
                AddOption(SecureOption.Anyone);

            // fallback if user does not have any rights
            if (comboItems.Count == 0)
                AddOption(settings.GetDefaultSecureOptionPreferences().First());

            // Populate secure options
           _selector.SetItems(comboItems.ToArray());

            // Example: the previous choice was Anyone, but the settings now allow only
            // SpecifiedRecipientsOnly. SelectOption(Anyone) fails, so each preference is tried in
            // order, and if none is listed, index 0 is selected.
            if (current == null || !SelectOption(current.Value))
            {
                // check for prefered setting
                bool select = true;
                foreach (var defOption in settings.GetDefaultSecureOptionPreferences())
                {
                    if (SelectOption(defOption))
                    {
                        select = false;
                        break;
                    }
                }
                
                if(select)
                    SetDefaultOption();
            }

            // only allow change if allowed by the settings
            _selector.SetVisible(settings.AllowChangeSecureOptions);
        }
    }
}

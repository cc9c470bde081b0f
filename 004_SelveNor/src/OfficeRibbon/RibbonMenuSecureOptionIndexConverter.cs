/*
 * Keeps a two-way mapping between positions in a ribbon gallery and secure options, so a picked
 * index can become an option and an option can become the index to select. SetAvailableOptions
 * rebuilds the mapping, either from a given sequence or from the options the injected logic
 * reports as enabled. Indexes are numbered from zero in sequence order.
 */
using System.Collections.Generic;
using AddinExpress.MSO;

namespace SelveNor.OfficeRibbon
{
    /// <summary>
    /// Use to convert dropdown indexes to secure options  and vice versa.
    /// </summary>
    internal class RibbonMenuSecureOptionIndexConverter
    {
        private readonly ADXRibbonGallery _gallery;
        private readonly Dictionary<int, SecureOption> byIndex = new Dictionary<int, SecureOption>();
        private readonly Dictionary<SecureOption, int> byOption = new Dictionary<SecureOption, int>();

        [DependencyInjection]
        public IRibbonStructureLogic Logic { get; set; }

        public RibbonMenuSecureOptionIndexConverter(ADXRibbonGallery gallery)
        {
            _gallery = gallery;
        }

        public IEnumerable<KeyValuePair<ADXRibbonItem, SecureOption>> AllRibbonItems
        {
            get
            {
                for (int idx = 0; idx < _gallery.Items.Count; idx++)
                {
                    // Only gallery items that have an assigned option are yielded, each paired
                    // with its option by position; items past the last mapped index are skipped.
                    if (byIndex.ContainsKey(idx))
                        yield return new KeyValuePair<ADXRibbonItem, SecureOption>(_gallery.Items[idx],
                            byIndex[idx]);
                }
            }
        }

        public int ItemCount
        {
            get
            { return byIndex.Count; }
        }

        public void SetAvailableOptions()
        {
            SetAvailableOptions(AllAvailableSecureOptions(Logic));
        }

        /// <summary>
        /// Options are checked in a fixed order. When all four are enabled, Selected gets index 0,
        /// DomainAccessOnly 1, TryDomainAccess 2 and AnyOneMightNotAuthenticate 3. A null logic
        /// yields nothing, which leaves the mapping empty.
        /// </summary>
        private static IEnumerable<SecureOption> AllAvailableSecureOptions(IRibbonStructureLogic logic)
        {
            if (logic != null)
            {
                if (logic.IsOptionEnabled(SecureOption.Selected))
                    yield return SecureOption.Selected;
                if (logic.IsOptionEnabled(SecureOption.DomainAccessOnly))
                    yield return SecureOption.DomainAccessOnly;
                if (logic.IsOptionEnabled(SecureOption.TryDomainAccess))
                    yield return SecureOption.TryDomainAccess;
                if (logic.IsOptionEnabled(SecureOption.AnyOneMightNotAuthenticate))
                    yield return SecureOption.AnyOneMightNotAuthenticate;
            }
        }

        public void SetAvailableOptions(IEnumerable<SecureOption> options)
        {
            // Both maps are cleared first so entries from an earlier option list don't survive.
            // The sequence must not repeat an option, because Add on byOption throws for a
            // duplicate key.
            byIndex.Clear();
            byOption.Clear();
            int i = 0;
            foreach (var option in options)
            {
                byIndex.Add(i, option);
                byOption.Add(option, i);
                i++;
            }
        }

        public SecureOption? PickOption(int index)
        {
            if (byIndex.ContainsKey(index))
                return byIndex[index];
            return null;
        }

        public int? PickIndex(SecureOption option)
        {
            if (byOption.ContainsKey(option))
                return byOption[option];
            return null;
        }
    }
}

/*
 * Process-wide singleton that answers each lookup from the first provider reporting a value: the
 * response provider when one is set, then ChainedProviders in list order. Each typed getter asks
 * every provider for the typed form, so whether a lookup falls through depends on that provider's
 * own conversion. BeginInit and EndInit are forwarded to each provider that supports
 * ISupportInitialize, which lets the registry provider keep its keys open across a batch of reads.
 */
using System.Collections.Generic;
using System.ComponentModel;


namespace SelveNor.Settings.ValueProviders
{
    public class SharedSettingsCombinedValueProvider : ISharedSettingsValueProvider, ISupportInitialize
    {
        static readonly SharedSettingsCombinedValueProvider _instance = new SharedSettingsCombinedValueProvider ();
        ISharedSettingsValueProvider responseProvider;

        /// <summary>
        /// Mutable and read afresh each time a lookup enumerates AllProviders, so providers added
        /// later take part in later lookups.
        /// </summary>
        public List<ISharedSettingsValueProvider> ChainedProviders { get; } = new List<ISharedSettingsValueProvider> ();

        private SharedSettingsCombinedValueProvider ()
        {
        }

        public static SharedSettingsCombinedValueProvider Instance
        {
            get { return _instance; }
        }

        IEnumerable<ISharedSettingsValueProvider> AllProviders
        {
            get
            {
                if (responseProvider != null)
                    yield return responseProvider;

                foreach (var item in ChainedProviders)
                    yield return item;
            }
        }

        /// <summary>
        /// Passing null removes the response layer, so lookups go straight to the chain.
        /// </summary>
        public void SetResponseProvider (ISharedSettingsValueProvider response)
        {
            responseProvider = response;
        }

        /// <summary>
        /// The first provider whose result has a value wins, even when that value is null; when
        /// none has one, the default ValueSet is returned.
        /// </summary>
        public ValueSet <object> GetValue (ValueKey key)
        {
            foreach (var candidate in AllProviders) {
                var v = candidate.GetValue (key);
                if (v.HasValue)
                    return v;
            }

            return default(ValueSet<object>);
        }

        public ValueSet <bool?> GetValueBool (ValueKey key)
        {
            foreach (var candidate in AllProviders) {
                var v = candidate.GetValueBool (key);
                if (v.HasValue)
                    return v;
            }

            return default(ValueSet<bool?>);
        }

        public ValueSet <int?> GetValueInt32 (ValueKey key)
        {
            foreach (var candidate in AllProviders) {
                var v = candidate.GetValueInt32 (key);
                if (v.HasValue)
                    return v;
            }
            return default(ValueSet<int?>);
        }

        public ValueSet <string []> GetValueArray (ValueKey key)
        {
            foreach (var candidate in AllProviders) {
                var v = candidate.GetValueArray (key);
                if (v.HasValue)
                    return v;
            }

            return default(ValueSet<string []>);
        }

        public void BeginInit ()
        {
            foreach (var candidate in AllProviders) {
                var support = candidate as ISupportInitialize;
                if (support != null)
                    support.BeginInit ();
            }
        }

        public void EndInit ()
        {
            foreach (var candidate in AllProviders) {
                var support = candidate as ISupportInitialize;
                if (support != null)
                    support.EndInit ();
            }
        }
    }
}

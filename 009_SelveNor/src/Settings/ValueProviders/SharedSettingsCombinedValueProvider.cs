/*
 * Combines several setting sources into one: each lookup asks an optional response provider first
 * and then the chained providers in collection order, returning the first result that has a value,
 * or an empty default when none does. Only one instance exists, reached through Instance, because
 * the constructor is private. Initialization calls are forwarded to each source that supports
 * them.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace SelveNor.Settings.ValueProviders
{
    public class SharedSettingsCombinedValueProvider : ISharedSettingsValueProvider, ISupportInitialize, ISupportsConfiguration
    {
        /// <summary>
        /// Filled from outside; the order here is the lookup priority after the response provider.
        /// </summary>
        public Collection<ISharedSettingsValueProvider> ChainedProviders { get; } = new Collection<ISharedSettingsValueProvider>();

        public static SharedSettingsCombinedValueProvider Instance { get { return _instance; } }
        
        static SharedSettingsCombinedValueProvider _instance = new SharedSettingsCombinedValueProvider();

        SharedSettingsCombinedValueProvider() { }

        /// <summary>
        /// While non-null it outranks every chained provider; setting null removes it from lookups.
        /// </summary>
        ISharedSettingsValueProvider responseProvider;

        /// <summary>
        /// Built anew on each enumeration, so a changed list or response provider shows up in the
        /// next lookup.
        /// </summary>
        private IEnumerable<ISharedSettingsValueProvider> AllProviders
        {
            get
            {
                if (responseProvider != null)
                {
                    yield return responseProvider;
                }

                foreach (var chainedProvider in ChainedProviders)
                {
                    yield return chainedProvider;
                }
            }
        }

        public void SetResponseProvider(ISharedSettingsValueProvider response)
        {
            responseProvider = response;
        }

        #region ISharedSettingsValueProvider Members
        /// <summary>
        /// Example: if the response provider has no value for a key and the second chained provider
        /// has one, that value is returned and later providers are not asked.
        /// </summary>
        public ValueSet<object> GetValue(ValueKey key)
        {
            foreach (var provider in AllProviders)
            {
                var valueSet = provider.GetValue(key);

                if (valueSet.HasValue)
                {
                    return valueSet;
                }
            }

            return default(ValueSet<object>);
        }

        public ValueSet<bool?> GetValueBool(ValueKey key)
        {
            foreach (var provider in AllProviders)
            {
                var valueSet = provider.GetValueBool(key);

                if (valueSet.HasValue)
                {
                    return valueSet;
                }
            }

            return default(ValueSet<bool?>);
        }

        public ValueSet<int?> GetValueInt32(ValueKey key)
        {
            foreach (var provider in AllProviders)
            {
                var valueSet = provider.GetValueInt32(key);

                if (valueSet.HasValue)
                {
                    return valueSet;
                }
            }

            return default(ValueSet<int?>);
        }

        public ValueSet<string[]> GetValueArray(ValueKey key)
        {
            foreach (var provider in AllProviders)
            {
                var valueSet = provider.GetValueArray(key);

                if (valueSet.HasValue)
                {
                    return valueSet;
                }
            }

            return default(ValueSet<string[]>);
        }

        #endregion

        #region ISupportInitialize Members

        public void BeginInit()
        {
            // Providers that do not implement ISupportInitialize are skipped.
            foreach (var provider in AllProviders)
            {
                (provider as ISupportInitialize)?.BeginInit();
            }
        }

        public void EndInit()
        {
            foreach (var provider in AllProviders)
            {
                (provider as ISupportInitialize)?.EndInit();
            }
        }

        #endregion
    }
}

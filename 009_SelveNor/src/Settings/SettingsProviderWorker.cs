/*
 * Connects loaded settings to the shared combined value provider: Update attaches that provider to
 * a settings object and passes the object to the class factory's Buildup, and UpdateFromResponse
 * installs a parsed server response as the provider's first-asked source.
 */
using System;
using SelveNor.HttpHelpers;
using SelveNor.Settings.ValueProviders;
using SelveNor.Windows;

namespace SelveNor.Settings
{
    public class SettingsProviderWorker : ISettingsProviderWorker
    {
        private readonly SharedSettingsCombinedValueProvider _valueProvider;
        private readonly IClassFactory _classFactory;

        public SettingsProviderWorker(
            SharedSettingsCombinedValueProvider valueProvider,
            IClassFactory classFactory)
        {
            _valueProvider = valueProvider;
            _classFactory = classFactory;
        }

        public SharedSettingsCombinedValueProvider ValueProvider
        {
            get
            {
                return _valueProvider;
            }
        }

        public void Update(SharedSettings settings)
        {
            // Null settings throw before anything is attached or built up.
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            settings.Settings = _valueProvider;

            _classFactory.Buildup(settings, true);
        }

        public void UpdateFromResponse(IResponseContentParser response)
        {
            // The parser must also implement IResponseContentConverter, otherwise the cast throws
            // InvalidCastException.
            var provider = ((IResponseContentConverter)response).GetSettingsProvider();
            _valueProvider.SetResponseProvider(provider);
        }
    }
}

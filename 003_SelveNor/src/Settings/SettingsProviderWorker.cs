/*
 * Binds SharedSettings objects to a shared combined value provider and has the class factory build
 * them up. UpdateFromResponse swaps in the settings provider taken from a parsed server response,
 * which the combined provider then asks before its chained providers.
 */
using System;
using SelveNor.Settings.ValueProviders;
using SelveNor.HttpHelpers;
using SelveNor.Settings;

namespace SelveNor.Settings
{
    public class SettingsProviderWorker : ISettingsProviderWorker
    {
        readonly SharedSettingsCombinedValueProvider _valueProvider;
        readonly IClassFactory _classFactory;

        public SettingsProviderWorker (SharedSettingsCombinedValueProvider valueProvider, IClassFactory classFactory)
        {
            _valueProvider = valueProvider;
            _classFactory = classFactory;
        }

        public SharedSettingsCombinedValueProvider ValueProvider
        {
            get { return _valueProvider; }
        }

        public void Update (SharedSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException ("settings");

            settings.Settings = _valueProvider;

            _classFactory.Buildup (settings, true);
        }

        public void UpdateFromResponse (IResponseContentParser response)
        {
            // The cast throws InvalidCastException when the parser does not implement
            // IResponseContentConverter.
            ISharedSettingsValueProvider settingsProvider = ((IResponseContentConverter)(response)).GetSettingsProvider ();
            _valueProvider.SetResponseProvider (settingsProvider);
        }
    }
}

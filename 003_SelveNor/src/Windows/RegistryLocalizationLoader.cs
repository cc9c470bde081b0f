using SelveNor.Localization;
using SelveNor.Settings.ValueProviders;

namespace SelveNor.Windows
{
    /// <summary>
    /// Localization from the registry: the values under the policy key's Localization\&lt;resource type full name&gt;
    /// (e.g. "frmConfig.Text", "frmConfig.Size" = "w,h") override the resources of that type.
    /// </summary>
    public class RegistryLocalizationLoader
    {
        public const string LocalizationFolder = "Localization";

        public RegistryLocalizationLoader(ILocalizationFactory localizationFactory)
        {
            if (localizationFactory == null)
            {
                throw new ArgumentNullException(nameof(localizationFactory));
            }
            localizationFactory.RegisterLocalizationFactory(FindLocalization, false);
        }

        public ILocalization FindLocalization(Type resourceType)
        {
            IDataResourceSet resourceSet = SharedSettingsRegistryValueProvider.CreateResourceSet(LocalizationFolder + @"\" + resourceType.FullName);
            return resourceSet == null ? null : new LocalizationByResourceSet(resourceSet);
        }
    }
}

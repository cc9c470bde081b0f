/*
 * Hooks folder-based localization into the localization factory: for a resource type it builds the
 * resources folder path plus the type's assembly name, asks the shared data provider for that
 * folder and, when it exists, returns a lookup over it, otherwise null.
 */
using System;
using SelveNor.Fta;
using SelveNor.Localization;
using SelveNor.Settings;
using SelveNor.Settings.ValueProviders;

namespace SelveNor.FileLocalization
{
    public class FileLocalizationLoader
    {
        private readonly SettingsProviderFile _fileSystemSettings;
        private readonly IMimeDatabase _mimeDb;

        private readonly FileLocalizationPathResolver _pathResolver;

        public FileLocalizationLoader(
            SettingsProviderFile fileSystemSettings,
            ILocalizationFactory localizationFactory,
            IMimeDatabase mimeDatabase, 
            FileLocalizationPathResolver pathResolver)
        {
            // Only the factory is checked, because the constructor registers FindLocalization with
            // it at once; the other arguments are stored unchecked.
            if (localizationFactory == null)
            {
                throw new ArgumentNullException("localizationFactory");
            }

            _fileSystemSettings = fileSystemSettings;
            _mimeDb = mimeDatabase;
            _pathResolver = pathResolver;

            localizationFactory.RegisterLocalizationFactory(FindLocalization, simplePath: false);
        }

        public ILocalization FindLocalization(Type resourceType)
        {
            var folder = _fileSystemSettings.SharedDataProvider.GetFolder(_pathResolver.GetResourcePathByType(resourceType));

            if (folder != null && folder.Exists)
            {
                return new FileLocalizationByFolder(folder, _mimeDb);
            }

            return null;
        }
    }
}

/*
 * Hooks file-based localization into the localization factory. The constructor registers
 * FindLocalization there. For each resource type, FindLocalization resolves a folder path and
 * returns a folder-backed localization only when that folder exists, otherwise null.
 */
using System;
using SelveNor.Fta;
using SelveNor.Localization;
using SelveNor.Settings;

namespace SelveNor.FileLocalization
{
    public class FileLocalizationLoader
    {
        private readonly SettingsProviderFile _fileSystemSettings;
        private readonly IMimeDatabase _mimeDb;
        private readonly FileLocalizationPathResolver _pathResolver;

        public FileLocalizationLoader(SettingsProviderFile fileSystemSettings, ILocalizationFactory localizationFactory,
            IMimeDatabase mimeDatabase, FileLocalizationPathResolver pathResolver)
        {
            // Only the factory is checked, since the constructor uses it at once; the other
            // arguments are used only when lookups run.
            if (localizationFactory == null) throw new ArgumentNullException("localizationFactory");

            _fileSystemSettings = fileSystemSettings;
            _mimeDb = mimeDatabase;
            _pathResolver = pathResolver;

            localizationFactory.RegisterLocalizationFactory(FindLocalization, false);
        }

        public ILocalization FindLocalization(Type resourceType)
        {
            ISharedFolder folderToCheck = _fileSystemSettings.SharedDataProvider.GetFolder(_pathResolver.GetResourcePathByType(resourceType));
            if ((folderToCheck != null) && (folderToCheck.Exists))
                return new FileLocalizationByFolder(folderToCheck, _mimeDb);

            return null;
        }
    }
}

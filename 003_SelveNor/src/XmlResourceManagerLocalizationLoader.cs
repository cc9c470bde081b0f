/*
 * Finds localized strings for a type by loading .resx files from a shared folder chosen by the
 * path resolver and combining them along the culture's parent chain. The constructor registers
 * FindLocalization with the localization factory. Each lookup gets the type's per-culture sets and
 * then builds one merged set for the current culture. Parsed files are cached by folder and name,
 * and per-type sets by type, unless the NoXmlResourceManagerLocalizationCache policy is on; both
 * caches and the policy value last for the loader's lifetime.
 */
using System.Globalization;
using SelveNor.FileLocalization;
using SelveNor.Localization;
using SelveNor.Settings;

namespace SelveNor
{
    public class XmlResourceManagerLocalizationLoader
    {
        /// <summary>
        /// Per-type culture sets; a null value is stored for a type whose folder does not exist, so
        /// that lookup is not repeated.
        /// </summary>
        private readonly Dictionary<Type, CachedResourceSets> cachedLocalizations = new();
        
        /// <summary>
        /// Parsed resource sets keyed by folder path and file name; a file that could not be opened
        /// is stored as null.
        /// </summary>
        private readonly Dictionary<String, CachedResourceSet> loadedRecordSets = new();

        private readonly SettingsProviderFile _fileSystemSettings;
        private readonly FileLocalizationPathResolver _pathResolver;

        /// <summary>
        /// Read from the policy on first use and then kept, so a policy change takes effect only in
        /// a new loader.
        /// </summary>
        private bool? noCache;

        private CultureInfo? _overrideCulture;

        public XmlResourceManagerLocalizationLoader(SettingsProviderFile fileSystemSettings, ILocalizationFactory localizationFactory,
            FileLocalizationPathResolver pathResolver)
        {
            if (localizationFactory == null)
            {
                throw new ArgumentNullException(nameof(localizationFactory));
            }

            _fileSystemSettings = fileSystemSettings;
            _pathResolver = pathResolver;
            localizationFactory.RegisterLocalizationFactory(FindLocalization, false);
        }

        private CachedResourceSets GetCultureAwareResourceSet(Type resourceType)
        {
            var key = resourceType;
            if (cachedLocalizations.ContainsKey(key))
            {
                return cachedLocalizations[key];
            }

            var workerDic = CreateCultureAwareResourceSets(resourceType);
            if (!NoCache)
            {
                cachedLocalizations[key] = workerDic;
            }

            return workerDic;
        }
        
        private bool NoCache
        {
            get
            {
                if (!noCache.HasValue)
                {
                    noCache = _fileSystemSettings.CurrentSettings.GetBoolPolicySetting("NoXmlResourceManagerLocalizationCache") ?? false;
                }

                return noCache.Value;
            }
        }

        public ILocalization? FindLocalization(Type resourceType)
        {
            // Null means no resource folder exists for the type.
            var cultureWorker = GetCultureAwareResourceSet(resourceType);
            if (cultureWorker == null)
            {
                return null;
            }

            // The culture is read at call time, so the returned localization is bound to the
            // culture current at this call.
            return new LocalizationByResourceSet(cultureWorker.CreateForCulture(Culture));
        }

        public CultureInfo Culture
        {
            // Falls back to the calling thread's UI culture when no override is set; setting null
            // restores that fallback.
            get => _overrideCulture ?? Thread.CurrentThread.CurrentUICulture;

            set => _overrideCulture = value;
        }

        private CachedResourceSet GetResourceSetByFilePath(ISharedFolder folder, string fileName)
        {
            var key = folder.FullName + ":" + fileName;
            if (loadedRecordSets.ContainsKey(key))
            {
                return loadedRecordSets[key];
            }

            CachedResourceSet? resourceSet;

            //For raw file access, just read the file instead. This should be faster.
            var localPath = folder.GetLocalPath(fileName);
            var fileInfo = string.IsNullOrEmpty(localPath) ? null : new FileInfo(localPath);
            if (fileInfo != null && fileInfo.Exists)
            {
                // The file cache is used only to parse the file with its folder as base path and
                // is then discarded, so this set is not refreshed when the file later changes.
                var fileCache = new XmlResourceManagerFileCache(fileInfo);
                fileCache.Reload();
                resourceSet = fileCache.ResourceSet;
            }
            else
            {
                // Used when the folder gives no existing local file. Entries load without a base
                // path, and a missing file yields null.
                using var stream = folder.Open(fileName);

                if (stream == null)
                {
                    resourceSet = null;
                }
                else
                {
                    resourceSet = new CachedResourceSet();
                    XmlResourceManagerFileCache.FillResourceSet(resourceSet, stream, null);
                }
            }

            if (!NoCache)
            {
                // Add cannot meet a duplicate key here because the key was checked above.
                loadedRecordSets.Add(key, resourceSet);
            }

            return resourceSet;
        }

        private CachedResourceSets? CreateCultureAwareResourceSets(Type resourceType)
        {
            var baseInfo = GetBasePathToResourceFile(resourceType);
            if (baseInfo.Exists)
            {
                var resourceName = baseInfo.BaseFileName;

                var retval = new CachedResourceSets();

                // The Companion file loads into the same sets, so its entries are merged with the
                // base file's entries for each suffix.
                LoadResource(retval, baseInfo.Folder, resourceName);

                LoadResource(retval, baseInfo.Folder, resourceName + "Companion");

                return retval;
            }

            return null;
        }

        private void LoadResource(CachedResourceSets localizationWorker, ISharedFolder baseInfoFolder, string resxFileName)
        {
            // Skips the base name and its dot: for "Button" the offset is 7, so
            // "Button.de-DE.resx" gives the suffix "de-DE".
            var suffixOffsetPosition = resxFileName.Length + 1;

            var baseFileName = baseInfoFolder.EnumerateFiles(resxFileName, "resx").FirstOrDefault();
            if (baseFileName != null)
            {
                // The file without a culture tag goes under the empty suffix, which is what the
                // invariant culture maps to.
                localizationWorker.Add(string.Empty, GetResourceSetByFilePath(baseInfoFolder, baseFileName));
            }

            foreach (var localizationResourceFileName in baseInfoFolder.EnumerateFilesWithSubExtensions(resxFileName, "resx"))
            {
                var localizationResourceFileNameWithoutExtension = Path.GetFileNameWithoutExtension(localizationResourceFileName);
                var cultureSuffix = localizationResourceFileNameWithoutExtension.Substring(suffixOffsetPosition);

                localizationWorker.Add(cultureSuffix, GetResourceSetByFilePath(baseInfoFolder, localizationResourceFileName));
            }
        }
        
        private BasePathInfo GetBasePathToResourceFile(Type resourceType)
        {
            return new BasePathInfo()
            {
                Folder = _fileSystemSettings.SharedDataProvider.GetFolder(_pathResolver.GetResourcePathByType(resourceType)),
                BaseFileName = resourceType.Name
            };
        }
        
        /// <summary>
        /// Yields suffixes from the given culture up through its parents; for example, de-AT gives
        /// "de-AT", then "de", then "" for the invariant culture. The walk stops when a culture is
        /// its own parent or a suffix repeats.
        /// </summary>
        private static IEnumerable<string> GetCultureFileNameSuffixes(CultureInfo cultureInfo)
        {
            var ci = cultureInfo;
            var namesChecked = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

            while (ci != null)
            {
                string cultureResourceSuffix;
                if (ci != CultureInfo.InvariantCulture)
                {
                    cultureResourceSuffix = ci.Name.Replace('/', '_');
                }
                else
                {
                    cultureResourceSuffix = string.Empty;
                }

                if (!namesChecked.Add(cultureResourceSuffix))
                {
                    break;
                }

                yield return cultureResourceSuffix;

                var parent = ci.Parent;

                ci = parent == ci ? null : parent;
            }
        }

        private class CachedResourceSets
        {
            private readonly Dictionary<string, CachedResourceSet> resourceSets = new();
            private readonly Dictionary<CultureInfo, CachedResourceSet> combinedResourceSets = new();

            public void Add(string cultureSuffix, CachedResourceSet resourceSet)
            {
                // Cloning leaves the existing set unchanged, which matters because it may also be
                // held in loadedRecordSets and shared with other types.
                if (resourceSets.TryGetValue(cultureSuffix, out var existing))
                {
                    var merged = existing.Clone();
                    merged.Import(resourceSet);
                    resourceSet = merged;
                }

                resourceSets[cultureSuffix] = resourceSet;
            }

            public CachedResourceSet? CreateForCulture(CultureInfo cultureInfo)
            {
                if (combinedResourceSets.ContainsKey(cultureInfo))
                {
                    return combinedResourceSets[cultureInfo];
                }

                var cachedResourceSets = new List<CachedResourceSet>();
                // Sets are gathered from the most specific suffix down to the invariant one, and
                // suffixes without a file are skipped.
                foreach (var cultureFileSuffix in GetCultureFileNameSuffixes(cultureInfo))
                {
                    if (resourceSets.ContainsKey(cultureFileSuffix))
                    {
                        cachedResourceSets.Add(resourceSets[cultureFileSuffix]);
                    }
                }

                if (cachedResourceSets.Count > 0)
                {
                    var work = new CachedResourceSet();

                    // Imports run in reverse, from the invariant set to the most specific one; for
                    // de-AT with files for "" and "de", the "" set is imported first, then "de".
                    for (var i = cachedResourceSets.Count - 1; i >= 0; i--)
                    {
                        work.Import(cachedResourceSets[i]);
                    }

                    // Null is returned both when no file matched and when the matched files held
                    // no entries.
                    if (!work.IsEmpty)
                    {
                        return work;
                    }
                }

                return null;
            }
        }
        
        private struct BasePathInfo
        {
            public ISharedFolder Folder { get; set; }
            public string BaseFileName { get; set; }
            /// <summary>
            /// False when the resolver gave no folder or the directory does not exist, which makes
            /// the type's lookup yield null.
            /// </summary>
            public bool Exists => Folder != null && Folder.Exists;
        }
    }
}

/*
 * Keeps the entries of one .resx file in memory and reloads them when the file changes. GetValue
 * checks for changes at most once a minute by comparing the file's last write time with the one
 * recorded at the last load, while Reload always rereads the file. The localization loader also
 * uses FillResourceSet on bare streams.
 */
using System.Collections;
using System.Resources; // ResXResourceReader (System.Windows.Forms)
using SelveNor.Localization;
using SelveNor.Settings;

namespace SelveNor
{
    public class XmlResourceManagerFileCache
    {
        private readonly FileInfo _resourceFile;
        /// <summary>
        /// Null until the first load, so IsCached is false and the first GetValue loads the file.
        /// </summary>
        private DateTime? lastUpdatedUtc;
        private DateTime cacheValidUntil;
        private readonly CachedResourceSet resourceSet = new();

        public XmlResourceManagerFileCache(FileInfo resourceFile)
        {
            _resourceFile = resourceFile;
        }

        internal CachedResourceSet ResourceSet => resourceSet;

        public FileInfo ResourceFile => _resourceFile;

        public bool IsCached()
        {
            // Refresh is needed because FileInfo keeps the timestamps it read when it was created
            // or last refreshed.
            _resourceFile.Refresh();
            
            return lastUpdatedUtc != null && lastUpdatedUtc.Value == _resourceFile.LastWriteTimeUtc;
        }
        
        public void Reload()
        {
            Reload(true);
        }

        private void Reload(bool force)
        {
            bool reload;

            if (force)
            {
                _resourceFile.Refresh();

                reload = true;
            }
            else if (DateTime.Now < cacheValidUntil)
            {
                reload = false;
            }
            else
            {
                // Example: after a load at 10:00, a GetValue at 10:00:30 skips the check, while
                // one at 10:01:10 compares timestamps and reloads only if the file was written
                // since.
                reload = !IsCached();
            }

            if (reload)
            {
                // Clearing first matters because FillResourceSet never overwrites a name already
                // in the set.
                resourceSet.Clear();

                using (var fileStream = _resourceFile.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    FillResourceSet(resourceSet, fileStream, _resourceFile.Directory.FullName);
                }

                // Recorded even when parsing failed inside FillResourceSet, so a broken file is
                // not read again until its write time changes.
                lastUpdatedUtc = _resourceFile.LastWriteTimeUtc;
                cacheValidUntil = DateTime.Now.AddMinutes(1);
            }
        }
        
        internal static void FillResourceSet(CachedResourceSet resourceSet, Stream readStream, string basePath)
        {
            try
            {
                using var reader = new ResXResourceReader(readStream);
                
                if (!string.IsNullOrEmpty(basePath))
                {
                    // BasePath gets a trailing separator so that file references inside the .resx
                    // resolve relative to its folder.
                    if (basePath[basePath.Length - 1] != Path.DirectorySeparatorChar)
                    {
                        basePath += Path.DirectorySeparatorChar;
                    }

                    reader.BasePath = basePath;
                }

                foreach (DictionaryEntry dictionaryEntry in reader)
                {
                    // Keys that are not strings or are empty are skipped, and for a duplicated
                    // name the first value read is kept.
                    if (dictionaryEntry.Key is string name && !string.IsNullOrEmpty(name) && !resourceSet.Contains(name))
                    {
                        resourceSet.SetValue(name, dictionaryEntry.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                // Entries read before the failure stay in the set. The error is traced and, when
                // the DebugMode policy is on, shown to the user; any failure of that check is
                // ignored.
                Utils.Trace(ex);

                try
                {
                    if (CoreLogic.Instance.SettingsProviderFile.CurrentSettings.GetBoolPolicySetting("DebugMode") ?? false)
                    {
                        BasicFormUtils.ShowEx(ex.Message);
                    }
                }
                catch
                {
                }
            }
        }

        public object? GetValue(string propertyName)
        {
            Reload(false);

            return resourceSet.GetValue(propertyName);
        }
    }
}

/*
 * Reloads file-based settings whenever liquid.xml in the provider's data folder is written or
 * created. A FileSystemWatcher raises its events on a thread-pool thread, and each event calls the
 * provider's ReloadSettings. Watcher errors and reload failures are only traced. Disposing stops
 * the watcher.
 */
using SelveNor.Settings;

namespace SelveNor.Windows
{
    public class SettingsFileWatcher: IDisposable
    {
        private readonly SettingsProviderFile _provider;
        private readonly FileSystemWatcher settingsFileWatcher = new();

        public SettingsFileWatcher(SettingsProviderFile provider)
        {
            if (provider == null)
            {
                throw new ArgumentNullException(nameof(provider));
            }

            _provider = provider;
        
            settingsFileWatcher =  new FileSystemWatcher(provider.DataFolder, "liquid.xml");
            settingsFileWatcher.EnableRaisingEvents = true;
            // Only last-write changes raise Changed, so attribute-only changes do not trigger a
            // reload.
            settingsFileWatcher.NotifyFilter = NotifyFilters.LastWrite;
            
            settingsFileWatcher.Error += SettingsFileWatcher_Error;
            settingsFileWatcher.Changed += SettingsFileWatcher_Changed;
            settingsFileWatcher.Created += SettingsFileWatcher_Changed;
        }
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Derived classes override this to release their own resources; here only the watcher is
        /// disposed.
        /// </summary>
        protected virtual void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                settingsFileWatcher.Dispose();
            }
        }
        
        private void SettingsFileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            try
            {
                // Gives the writer a short moment to finish before the file is read again; one
                // save can raise several events, and each one leads to its own reload.
                Thread.Sleep(100);
                _provider.ReloadSettings();
            }
            catch (Exception ex)
            {
                Utils.Trace(ex);
            }
        }

        private void SettingsFileWatcher_Error(object sender, ErrorEventArgs e)
        {
            Utils.Trace(e.GetException());
        }
    }
}

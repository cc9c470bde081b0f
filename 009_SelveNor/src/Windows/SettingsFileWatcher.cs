/*
 * Reloads the settings of a SettingsProviderFile whenever the file liquid.xml in the provider's
 * DataFolder is written or created. The constructor points a FileSystemWatcher at that folder and
 * hooks its Changed, Created and Error events. Change events call ReloadSettings after a short
 * pause, and both reload failures and watcher errors go to Utils.Trace instead of being thrown.
 * Disposing this object disposes the watcher, which ends the notifications.
 */
using System;
using System.IO;
using System.Threading;
using SelveNor.Settings;

namespace SelveNor.Windows
{
    /// <summary>
    /// A service used to watch the liquid.xml file for changes.
    /// </summary>
    public class SettingsFileWatcher : IDisposable
    {
        private readonly FileSystemWatcher settingsFileWatcher = new FileSystemWatcher();
        private readonly SettingsProviderFile _provider;

        public SettingsFileWatcher(SettingsProviderFile provider)
        {
            if (provider == null)
            {
                throw new ArgumentNullException(nameof(provider));
            }

            _provider = provider;

            settingsFileWatcher = new FileSystemWatcher(provider.DataFolder, "liquid.xml");

            settingsFileWatcher.EnableRaisingEvents = true;
            settingsFileWatcher.NotifyFilter = NotifyFilters.LastWrite;



            settingsFileWatcher.Error += SettingsFileWatcher_Error;
            settingsFileWatcher.Changed += SettingsFileWatcher_Changed;
            // A newly created liquid.xml is handled the same way as an edited one.
            settingsFileWatcher.Created += SettingsFileWatcher_Changed;
        }

        private void SettingsFileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            try
            {
                // Each event waits 100 ms on its own thread-pool thread before the reload.
                Thread.Sleep(100);
                _provider.ReloadSettings();
            }
            catch (Exception ex)
            {
                // Exceptions are traced rather than rethrown, so none escapes the event callback.
                Utils.Trace(ex);
            }
        }
        private void SettingsFileWatcher_Error(object sender, ErrorEventArgs e)
        {
            Utils.Trace(e.GetException());
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                
                settingsFileWatcher.Dispose();
            }
        }
    }
}

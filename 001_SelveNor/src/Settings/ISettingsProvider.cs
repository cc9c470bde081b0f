using SelveNor.HttpHelpers;
using System;

namespace SelveNor.Settings
{
    /// <summary>
    /// Owns the current settings and keeps them up to date from storage and server replies.
    /// </summary>
    public interface ISettingsProvider
    {
        /// <summary>
        /// Reloads the current settings.
        /// </summary>
        void Refresh();

        /// <summary>
        /// Gets current service settings
        /// </summary>
        SharedSettings CurrentSettings { get; }

        /// <summary>
        /// Applies settings carried in a server reply; requestUri identifies the server that
        /// replied.
        /// </summary>
        void UpdateFromServerResponse(IContentEncodingService encodingService, HttpResponseData rawData, System.Uri requestUri);

        /// <summary>
        /// Worker that performs the settings update.
        /// </summary>
        ISettingsProviderWorker SettingsWorker { get; }

        /// <summary>
        /// Saves current user and application options.
        /// </summary>
        void Save();

        /// <summary>
        /// Save settings
        /// </summary>
        /// <param name="settings">Settings object to saves.</param>
        void Save(SharedSettings settings);

        /// <summary>
        /// Occurs when user configuration is saved
        /// </summary>
        event EventHandler Saved;

        /// <summary>
        /// Access to shared data folders.
        /// </summary>
        ISharedDataProvider SharedDataProvider { get; }
    }
}

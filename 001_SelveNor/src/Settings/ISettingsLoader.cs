using System;

namespace SelveNor.Settings
{
    /// <summary>
    /// Describes services, that native for WAApplicationContext to correctly handle content related to the client-side client Uploader options.
    /// </summary>
    public interface ISettingsLoader
    {
        /// <summary>
        /// <see cref="SharedSettings"/> instance associated with current factory,
        /// that supports service request worker based on InstallWorkerDelegate callback
        /// </summary>
        SharedSettings Settings { get; set; }

        /// <summary>
        /// Sets current language
        /// </summary>
        void SetLanguageId(string value, SharedSettings settings);

        /// <summary>
        /// Sets ui culture info using user options
        /// </summary>
        void SetUiCulture();

        /// <summary>
        /// Occurs after ui culture info is changed.
        /// </summary>
        event EventHandler CultureChanged;
    }
}

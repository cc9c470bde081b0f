namespace SelveNor.Settings
{
    /// <summary>
    /// describes service that work with policy instance
    /// </summary>
    public interface IPolicyWorker
    {
        /// <summary>
        /// Gets or sets settings instance associated with current context
        /// </summary>
        Settings.ISharedSettingsValueProvider Settings { get; set; }

        /// <summary>
        /// Invokes when settings are loaded with specified settings
        /// </summary>
        /// <param name="targetValue">user settings that related to the service</param>
        void UpdateSettingsFromPolicies(object targetValue);
    }
}

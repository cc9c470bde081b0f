namespace SelveNor.Settings
{
    /// <summary>
    /// describes capabilities of service that performs configuration update
    /// </summary>
    public interface ISettingsProviderWorker
    {
        /// <summary>
        /// Update settings
        /// </summary>
        /// <param name="settings">Configuration values that instance should be applied</param>
        void Update(SharedSettings settings);
    }
}

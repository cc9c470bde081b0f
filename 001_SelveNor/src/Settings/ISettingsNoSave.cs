namespace SelveNor.Settings
{
    /// <summary>
    /// Describes petition for saving ispartial settings data
    /// </summary>
    public interface ISettingsNoSave
    {
        /// <summary>
        /// Gets or sets a value indicating whether NoSave property is set to true and settings should not be saved
        /// </summary>
        bool NoSave { get; set; }
    }
}

namespace SelveNor.Settings
{
    /// <summary>
    /// Indicator interface to determine if this settings provider allows to save settings.
    /// </summary>
    public interface ISettingsNoSave
    {
        /// <summary>
        /// Settable, so the save permission can change at run time.
        /// </summary>
        bool NoSave { get; set; }
    }
}

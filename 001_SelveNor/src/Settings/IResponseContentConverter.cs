namespace SelveNor.Settings
{
    /// <summary>
    /// Describes encapsulation of confixguration methods for response content
    /// object, related to user settings.
    /// </summary>
    public interface IResponseContentConverter
    {
        /// <summary>
        /// Gets new instance of <see cref="ISharedSettingsValueProvider"/> as configuration instance
        /// set of operations that related to the response content instance surce ofject
        /// </summary>
        ISharedSettingsValueProvider GetSettingsProvider();
    }
}

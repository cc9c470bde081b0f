namespace SelveNor.WinUI.Localization
{
    /// <summary>
    /// Indicates that the implementator is able to localize the given value type.
    /// </summary>
    /// <typeparam name="T">Type of value that can be localized.</typeparam>
    public interface ILocalization<T> : ILocalization
    {
        /// <summary>
        /// Gets the localized representation of the supplied value.
        /// </summary>
        /// <param name="value">The value to get this localized instance's representation of.</param>
        /// <returns>Returns null if the supplied value cannot be localized. Otherwise, the localized representation of the supplied value is returned.</returns>
        string GetValue(T value);
        
    }
}

namespace SelveNor.WinUI.Localization
{
    /// <summary>
    /// Indicates that the implementor can replace branding information in localized text.
    /// </summary>
    public interface IBrandingFilter
    {
        /// <summary>
        /// Replaces the branding information in the supplied value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The value with its branding information replaced.</returns>
        string ReplaceBrandingInformation(string value);
    }
}

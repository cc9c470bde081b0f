namespace SelveNor.Localization
{
    /// <summary>
    /// Replaces branding information in resource texts.
    /// </summary>
    public interface IBrandingFilter
    {
        /// <summary>
        /// Replaces the branding information in the specified value.
        /// </summary>
        /// <param name="value">The text to filter.</param>
        /// <returns>The text with the branding information replaced.</returns>
        string ReplaceBrandingInformation(string value);
    }
}

namespace SelveNor.WinUI.Localization
{
    /// <summary>
    /// Useful extension methods for instances of <see cref="IBrandingFilter" />.
    /// </summary>
    public static class BrandingFilterExtensions
    {
        /// <summary>
        /// Property-specific brand replacement for a value whose source is typically not a resource file.
        /// </summary>
        /// <param name="brandingFilter">The filter.</param>
        /// <param name="value">The value.</param>
        public static object BrandValue(this IBrandingFilter brandingFilter, object value)
        {
            // A null filter leaves the value as is; null, blank or non-string values are also
            // returned unchanged.
            if (brandingFilter != null)
            {
                //branded strings
                var stringValue = value as string;
                if (!string.IsNullOrWhiteSpace(stringValue))
                {
                    value = brandingFilter.ReplaceBrandingInformation(stringValue);
                }
            }
            return value;
        }
    }
}

using System.Collections.Generic;
using SelveNor.Localization;

namespace SelveNor.Localization
{
    /// <summary>
    /// Defines methods for handling control specific localization.
    /// </summary>
    public interface ILocalizationExtender
    {
        /// <summary>
        /// Attempts to apply text to the suplied provider.
        /// </summary>
        /// <param name="provider">The object on which to apply the text.</param>
        /// <param name="text">The text to apply.</param>
        /// <returns>True if sucessful.</returns>
        bool SetText(object provider, string text);

        /// <summary>
        /// Gets data about all controls on the suplied objects.
        /// </summary>
        /// <param name="propertyProviders">An array of objects to extrac text from.</param>
        /// <param name="brandingFilter">The filter to use for branding.</param>
        /// <returns>Text found on the objects.</returns>
        IEnumerable<LocalizationExtenderData> GetExtenderData(object[] propertyProviders, IBrandingFilter brandingFilter);
    }
}

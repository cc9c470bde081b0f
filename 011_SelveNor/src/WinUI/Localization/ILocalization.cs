using System;
using System.Windows.Forms;
using System.Drawing;
using System.Resources;

namespace SelveNor.WinUI.Localization
{
    /// <summary>
    /// Indicates that the implementator offers some form of localization.
    /// </summary>
    public interface ILocalization
    {
        /// <summary>
        /// Gets a string from the underlying localization source.
        /// </summary>
        /// <param name="propertyName">Name of the property to retrieve.</param>
        /// <returns>Returns null if the instance of <see cref="ILocalization"/> being used does not support the value requested. Otherwise, the correctly be the resource value is returned.</returns>
        /// <remarks>Use the <see cref="string.Format(IFormatProvider,string,object)" /> method to format any <see cref="string" /> or <see cref="Image" /> properties using token replacement when you need to use <see cref="LocalizationManager" /> to retrieve strings or images for the <b>Format String</b> for objects.  
        /// This retrieved string will have already been in-place replaced using <see cref="BrandingFilter.ReplaceBrandingInformation" />, so details about how the implementation behaves will not need to be specified.</remarks>
        string GetString(string propertyName);

        /// <summary>
        /// Gets the object value from the currently applied resource.
        /// </summary>
        /// <param name="propertyName">Name of the property to retrieve.</param>
        /// <returns>Returns <c>null</c> if the instance of <see cref="LocalizationManager"/> being used does not support the value requested.  Otherwise, the object representation is returned.</returns>
        /// <remarks>See <see cref="Control.Text" />.</remarks>
        object GetObject(string propertyName);

        /// <summary>
        /// Makes a best-effort to apply the appropriate resource values to the object with the given resource name.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="objectName">Name of the object to retrieve resources for.</param>
        /// <returns><c>true</c> if resources were applied; otherwise, <c>false</c>.</returns>
        bool ApplyResources(object value, string objectName);

        /// <summary>
        /// Makes a best-effort to apply the appropriate resource values to the object with the given resource name.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="objectName">Name of the object to retrieve resources for.</param>
        /// <param name="text">Text to be used if type specific.</param>
        bool ApplyResources(object value, string objectName, string text);

        /// <summary>
        /// Sets the braning filter to use.
        /// </summary>
        /// <param name="filter">The filter.</param>
        void SetFilter(IBrandingFilter filter);

        /// <summary>
        /// Sets the list of properties that are used to expand the value of this localization instance, if it has built-in property expansion support.
        /// </summary>
        /// <param name="value">The property providers.</param>
        void SetPropertyProviders(params object[] value);
    }
}

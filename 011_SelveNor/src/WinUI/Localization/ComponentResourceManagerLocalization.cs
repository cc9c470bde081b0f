using System;
using System.Diagnostics;
using System.Resources;
using System.ComponentModel;
using System.Windows.Forms;
using System.Globalization;

namespace SelveNor.WinUI.Localization
{
    /// <summary>
    /// A localization implemented on top of an instance of <see cref="ComponentResourceManager" />.
    /// </summary>
    public class ComponentResourceManagerLocalization : ILocalization
    {
        /// <summary>
        /// The resource manager being used to do the actual localization.
        /// </summary>
        private readonly ComponentResourceManager _resourceManager;

        /// <summary>
        /// Initializes an instance of <see cref="ComponentResourceManagerLocalization" />.
        /// </summary>
        /// <param name="componentType">The <see cref="Type" /> of component that this localization is being created for.</param>
        public ComponentResourceManagerLocalization(Type componentType)
        {
            _resourceManager = new ComponentResourceManager(componentType);
        }

        /// <summary>
        /// Sets the list of properties that are used to expand the value of this localization instance, if it has built-in property expansion support.
        /// </summary>
        /// <param name="propertyProviders">The property providers.</param>
        public void SetPropertyProviders(object[] propertyProviders)
        {
            //no-op
        }

        /// <summary>
        /// Gets this instance's branding filter.
        /// </summary>
        /// <value>The filter.</value>
        private IBrandingFilter Filter
        {
            // Lazily falls back to a pass-through filter, so SetFilter(null) restores the no-op
            // behaviour instead of causing a null dereference.
            get { return _filter = _filter ?? new NoFilter(); }
        }

        /// <summary>
        /// A branding filter used when processing localization requests.
        /// </summary>
        private IBrandingFilter _filter;

        public void SetFilter(IBrandingFilter filter)
        {
            _filter = filter;
        }

        /// <summary>
        /// Implementation of a branding filter that does not carry out any transformations when processing localization/branding requests.
        /// </summary>
        private class NoFilter : IBrandingFilter
        {
            public string ReplaceBrandingInformation(string value)
            {
                return value;
            }
        }

        /// <summary>
        /// Determines if resources can/should be applied to the specified object.
        /// </summary>
        /// <param name="value">The object to evaluate.</param>
        /// <returns><c>true</c> if <see cref="ApplyResources(object, string)" /> can be called on it; otherwise, <c>false</c>.</returns>
        private static bool CanApplyResourcesToObject(object value)
        {
            // TableLayoutPanel is always refused, and ApplyResources then returns false without
            // touching it.
            return !(value is TableLayoutPanel);
        }

        /// <summary>
        /// Applies the resource retrieved from this instance with the corresponding name to the specified object.
        /// </summary>
        /// <param name="value">The object to apply resources for.</param>
        /// <param name="objectName">The name of the resource value, or <c>null</c> to use the value of the containing type's name.</param>
        public bool ApplyResources(object value, string objectName)
        {
            return ApplyResources(value, objectName, null);
        }

        /// <summary>
        /// Applies the resource retrieved from this instance with the corresponding name to the specified object.
        /// </summary>
        /// <param name="value">The object to apply resources for.</param>
        /// <param name="objectName">The name of the resource value, or <c>null</c> to use the value of the containing type's name.</param>
        /// <param name="text">The text.</param>        
        public bool ApplyResources(object value, string objectName, string text)
        {
            // Returns true for every accepted object, whether or not any resource value was
            // actually found.
            if (CanApplyResourcesToObject(value))
            {
                var control = value as Control;

                var apply = true;
                if (control != null)
                {
#pragma warning disable 618
                    // Any DPI other than 96 on either axis skips
                    // ComponentResourceManager.ApplyResources entirely, so sizes and locations
                    // from the resources stay out; only the text is applied, taken from the caller
                    // or from the "<objectName>.Text" resource.
                    using (
                        var graphics = control.CreateGraphics()) //if we have 120dpi set in windows, it will be different as it will come from the markup then as 96dpi, so we cannot use them, but if we manually scale up the text in the controls, it will be fine.
#pragma warning restore 618
                    {
                        if (graphics.DpiX != 96 || graphics.DpiY != 96)
                        {
                            apply = false;
                            // An explicit text argument always wins; the ".Text" resource is read
                            // only when none was passed, and an empty resource value is ignored.
                            if (text == null)
                            {
                                var controlText = _resourceManager.GetString(objectName + ".Text");
                                if (!string.IsNullOrEmpty(controlText))
                                {
                                    text = controlText;
                                }
                            }
                        }
                    }
                }

                // At 96 DPI all resource properties, text included, are applied for the current UI
                // culture before the branding filter runs below.
                if (apply) _resourceManager.ApplyResources(value, objectName, CultureInfo.CurrentUICulture);

                if (control != null)
                {
                    // The filter runs on every accepted control, so text already set on the
                    // control gets rebranded even when no resource supplied it.
                    var newValue = Filter.ReplaceBrandingInformation(text ?? control.Text);

                    // Assigns only on change, which avoids a redundant TextChanged and repaint.
                    if (control.Text != newValue)
                    {
                        control.Text = newValue;
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Asserts that the Text property does not contain any prohibited terms.
        /// </summary>
        /// <param name="value">The value.</param>
        [Conditional("DEBUG")]
        static void AssertTextDoesNotContainProhibitedTerms(object value)
        {
        }

        #region ILocalization Implementation

        /// <summary>
        /// Sets the list of properties that are used to expand the value of this localization instance, if it has built-in property expansion support.
        /// </summary>
        /// <param name="propertyProviders">The property providers.</param>
        public void SetPropertyProviders(object propertyProviders)
        {
            //no-op
        }

        /// <summary>
        /// Gets an object value from the currently applied resource.
        /// </summary>
        /// <param name="propertyName">The name of the property to retrieve.</param>
        /// <returns>
        /// Returns null if the object managed by this localization does not support the requested property. 
        /// Otherwise, returns the value formatted using a localized format string.
        /// </returns>
        /// <remarks>
        /// Use the <see cref="string.Format(IFormatProvider,string,object)" /> method to format any <see cref="String" /> or <see cref="Image" /> properties using token replacement when you need to use <see cref="LocalizationManager" /> to retrieve strings or images for the <b>Format String</b> for objects.  
        /// This retrieved string will have already been in-place replaced using <see cref="BrandingFilter.ReplaceBrandingInformation(string)" />, so details about how the implementation behaves will not need to be specified.
        /// </remarks>
        public string GetString(string propertyName)
        {
            // A missing resource passes null into the filter; the pass-through filter returns it
            // unchanged.
            return Filter.ReplaceBrandingInformation(_resourceManager.GetString(propertyName));
        }

        /// <summary>
        /// Gets the object value from the currently applied resource.
        /// </summary>
        /// <param name="propertyName">Name of the property to retrieve.</param>
        /// <returns>Returns <c>null</c> if the instance of <see cref="LocalizationManager{T}" /> being used does not support the value requested.  Otherwise, the object representation is returned.</returns>
        public object GetObject(string propertyName)
        {
            var result = _resourceManager.GetObject(propertyName);
            var stringResult = result as string;
            // Only non-empty strings are branded; other resource objects such as images are
            // returned unchanged.
            if (!string.IsNullOrEmpty(stringResult)) return Filter.ReplaceBrandingInformation(stringResult);
            return result;
        }

        #region ComponentResourceManagerLocalization Factory

        public static ILocalization ComponentLocalizationFactory(Type componentType)
        {
            // Non-Component types yield null, which the factory skips, so this source never
            // applies to them.
            return typeof(Component).IsAssignableFrom(componentType) ? new ComponentResourceManagerLocalization(componentType) : null;
        }

        #endregion

        #endregion
    }
}

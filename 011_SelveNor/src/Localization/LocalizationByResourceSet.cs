/*
 * Sets localized values on an object's public writable properties, using resource keys of the form
 * "objectName.PropertyName". For each key with the object's prefix, ApplyResources first tries an
 * extended-property action and uses reflection only if no extender handled that property.
 * Extenders are registered statically and shared by all instances. SetPropertyProviders copies
 * their actions into a per-instance map and hands them the current filter, so SetFilter must run
 * before SetPropertyProviders, and both before ApplyResources. Non-blank string values go through
 * the branding filter when one is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;

namespace SelveNor.Localization
{
    /// <summary>
    /// Handles setting localized properties on objects using a resource set.
    /// </summary>
    public class LocalizationByResourceSet : ILocalization
    {
        /// <summary>
        /// A HashSet drops duplicate registrations, and its enumeration order isn't guaranteed, so
        /// registration order doesn't decide which extender is asked first.
        /// </summary>
        static readonly HashSet<ILocalizationExtender> extenders = new HashSet<ILocalizationExtender>();

        private readonly IDataResourceSet resourceSet;
        private IBrandingFilter filter;
        private readonly static HashSet<string> missingPropertyNames = new HashSet<string> { "Localizable", "TrayLocation", "TrayHeight" };
        /// <summary>
        /// Maps a property name to one extender's action. SetPropertyProviders rebuilds this map.
        /// </summary>
        private readonly Dictionary<string, LocalizationExtenderData> extendedPropertyActions = new Dictionary<string, LocalizationExtenderData>();

        /// <summary>
        /// New instance of LocaizationByResourceSet.
        /// </summary>
        /// <param name="resourceSet">the resource set containing localized properties</param>
        public LocalizationByResourceSet(IDataResourceSet resourceSet)
        {
            this.resourceSet = resourceSet;
        }

        public static void RegisterLocalizationExtender(ILocalizationExtender extender)
        {
            extenders.Add(extender);
        }

        /// <summary>
        /// Applies resources for a given object, including text.
        /// </summary>
        /// <param name="text">if specified and not null or empty, sets the text on the resoruce by the first ILocalizationExtender that accepts this provider.</param>
        public bool ApplyResources(object propertyProvider, string objectName, string text)
        {
            // The text is set only when resources were applied, which means the resource set is
            // non-null. The loop stops at the first extender whose SetText returns true.
            bool applied = ApplyResources(propertyProvider, objectName);
            if (applied && !String.IsNullOrEmpty(text))
            {
                foreach (var extender in extenders)
                {
                    if (extender.SetText(propertyProvider, text))
                    {
                        break;
                    }
                }
            }
            return applied;
        }

        /// <summary>
        /// Applies resources for a given objects without changing the text.
        /// </summary>
        public bool ApplyResources(object propertyProvider, string objectName)
        {

            // With no resource set this does nothing and returns false. Otherwise it returns true
            // even when no key matched the object.
            if (resourceSet == null)
            {
                return false;
            }

            ApplyResourcesInner(propertyProvider, objectName);
            return true;
        }

        public void SetFilter(IBrandingFilter brandingFilter)
        {
            filter = brandingFilter;
        }

        /// <summary>
        /// Gets the value stored in the .resources resource as a string. The value will be branded.
        /// </summary>
        /// <param name="propertyName"></param>
        /// <returns>value or null if resource not found</returns>
        public string GetString(string propertyName)
        {
            object value = GetObject(propertyName);
            return value as string;
        }

        /// <summary>
        /// Gets the value stored in the .resources resource. The value will be branded if it is a string type.
        /// </summary>
        /// <param name="propertyName"></param>
        /// <returns>value or null if resource not found</returns>
        public object GetObject(string propertyName)
        {
            // Missing resources and a null resource set both produce null, which BrandValue passes
            // through unchanged.
            object value = resourceSet == null ? null : resourceSet.GetValue(propertyName);
            return BrandValue(value);
        }

        [ExcludeFromCodeCoverage]
        static void ValidateValue(Object value)
        {
            if (null == value)
            {
                throw new ArgumentNullException("value");
            }
        }

        [ExcludeFromCodeCoverage]
        static void ValidateObjectName(string objectName)
        {
            if (string.IsNullOrEmpty(objectName))
            {
                throw new ArgumentNullException("objectName");
            }
        }

        public bool IgnoreCase { get; set; }

        /// <summary>
        /// Only non-blank strings are filtered. Null, empty, whitespace-only and non-string values
        /// pass through unchanged.
        /// </summary>
        object BrandValue(object value)
        {

            if (filter != null)
            {
                var s = value as string;
                if (!String.IsNullOrWhiteSpace(s))
                {
                    return filter.ReplaceBrandingInformation(s);
                }
            }

            return value;
        }

        public void SetPropertyProviders(object[] propertyProviders)
        {
            // Clearing first makes each call replace the previous actions, and null providers
            // leave the map empty.
            extendedPropertyActions.Clear();
            if (propertyProviders != null) {
                foreach (var extender in extenders) {
                    // The filter is captured at this point, so a filter set later doesn't reach
                    // actions that are already built.
                    foreach (var action in extender.GetExtenderData(propertyProviders, filter)) {
                        // When two actions share a key, the first one added is kept.
                        if (!extendedPropertyActions.ContainsKey(action.Key))
                        {
                            extendedPropertyActions.Add(action.Key, action);
                        }
                    }
                }
            }
        }

        void ApplyResourcesInner(Object value, string objectName)
        {

            ValidateValue(value);
            ValidateObjectName(objectName);

            // IgnoreCase makes both the property lookup and the prefix match below
            // case-insensitive.
            var bindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty;


            if (IgnoreCase)
            {
                bindingFlags |= BindingFlags.IgnoreCase;
            }

            var comparison = IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // Example: objectName "okButton" gives the prefix "okButton." (9 characters), so the
            // key "okButton.Text" yields the property name "Text".
            var objectNamePrefix = objectName + ".";

            int prefixLen = objectNamePrefix.Length;

            var type = value.GetType();

            foreach (var kp in resourceSet.AllCachedValues)
            {
                var resourceName = kp.Key;
                if (!resourceName.StartsWith(objectNamePrefix, comparison))
                {
                    continue;
                }

                string propertyName = resourceName.Substring(prefixLen);

                // This stays true, so reflection is tried, unless the provider accepts the object
                // and SetValue returns without throwing. Exceptions from CanExtend or SetValue are
                // only traced.
                var userHandled = true;
                var resourceValue = BrandValue(kp.Value);

                if (extendedPropertyActions.ContainsKey(propertyName))
                {
                    try
                    {
                        var data = extendedPropertyActions[propertyName];

                        if (data.Provider.CanExtend(value))
                        {
                            data.SetValue(value, resourceValue);
                            userHandled = false;
                        }
                    }
                    catch (Exception e)
                    {
                        Trace.TraceError(e.ToString());
                    }
                }


                if (userHandled)
                {
                    PropertyInfo prop;
                    try
                    {
                        prop = type.GetProperty(propertyName, bindingFlags);
                    }
                    catch (AmbiguousMatchException)
                    {
                        // More than one public property has this name across the type hierarchy.
                        // The loop searches from the most derived type upward, looking only at
                        // properties each type declares itself, and stops at the first match or at
                        // object.
                        for (var st = type; (prop = st.GetProperty(propertyName, bindingFlags | BindingFlags.DeclaredOnly)) == null && st != null && st != typeof(object); st = st.BaseType)
                        { }
                    }

                    // Properties that are missing or read-only are skipped silently.
                    if (prop != null && prop.CanWrite)
                    {
                        // A value whose type differs from the property's type is converted with
                        // the invariant culture; for example, the string "12" becomes 12 for an
                        // int property.
                        if (resourceValue != null && !prop.PropertyType.IsInstanceOfType(resourceValue))
                        {
                            try
                            {
                                resourceValue = Convert.ChangeType(resourceValue, prop.PropertyType, CultureInfo.InvariantCulture);
                            }
                            catch (Exception e)
                            {
                                Trace.TraceError("unable to convert '{0}' into '{1}' {2}", resourceValue, prop.PropertyType.FullName, e.ToString());
                                // Skips only this key; the remaining keys are still processed.
                                continue;
                            }
                        }

                        try
                        {
                            // Setter failures are traced rather than thrown, so one bad property
                            // doesn't stop the other keys from being applied.
                            prop.SetValue(value, resourceValue, null);
                        }
                        catch (Exception e)
                        {
                            Trace.TraceError("unable to set {0}:{1} to'{2}' {3}", prop.PropertyType.FullName, prop.Name, resourceValue, e.ToString());
                        }
                    }
                }
            }
        }
    }
}

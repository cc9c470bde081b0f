/*
 * Fills a configuration object's writable properties from policy values held by an
 * ISharedSettingsValueProvider, guided by attributes on each property. UpdateSettingsFromPolicies
 * hands each property to UpdatePolicySetting, which calls PickValue to try the property's
 * ServerConfigurableSettingAttribute entries in turn. A PolicyWorkerStateful, created once per
 * call, does the type-specific lookups. If no policy value is found, an attribute default may be
 * used instead. ConvertSetValue coerces the result before reflection assigns it, and a failure
 * affects only that one property.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using SelveNor.Settings;

namespace SelveNor.Services
{
    /// <summary>
    /// A policy worker which automatically assigns known settings
    /// </summary>
    internal class PolicyWorker : IPolicyWorker
    {
        private readonly SelveNor.ITraceWriter trace;
        private readonly IFormatter formatter;
        /// <summary>
        /// Named SelveNor.Services.PolicyWorker with "info" as its default level; each trace call
        /// checks the level first, so message formatting is skipped when that level is off.
        /// </summary>
        private static readonly TraceSwitch traceSwitch = new TraceSwitch(nameof(SelveNor) + "." + nameof(SelveNor.Services) + "." + nameof(SelveNor.Services.PolicyWorker), string.Empty, "info");
        /// <summary>
        /// Value picked for the property in progress, kept on the instance so the catch in
        /// UpdateSettingsFromPolicies can log it.
        /// </summary>
        private IHasValue currentSelectedValue;

        /// <summary>
        /// Initializes static members of the PolicyWorker class 
        /// </summary>
        static PolicyWorker()
        {
            TraceSwitchController.Configure(traceSwitch);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PolicyWorker"/> class.
        /// </summary>
        /// <param name="trace">The trace writer to use</param>
        /// <param name="formatter">The formatter to use</param>
        public PolicyWorker(SelveNor.ITraceWriter trace, IFormatter formatter)
        {
            this.trace = trace;
            this.formatter = formatter;
        }

        /// <summary>
        /// Gets or sets the value provider
        /// </summary>
        public ISharedSettingsValueProvider Settings
        {
            get;
            set;
        }

        /// <summary>
        /// Enumerate the inheritance chain
        /// </summary>
        /// <param name="t">the class to start on</param>
        /// <returns>all poi interesting types</returns>
        private static IEnumerable<Type> EnumerateBaseTypes(Type t)
        {
            // Yields only the runtime type itself, so properties are scanned in a single pass.
            yield return t;
        }

        /// <summary>
        /// Assign all properties in a configuration object from a given provider
        /// </summary>
        /// <param name="targetObject">the target object to populate</param>
        public void UpdateSettingsFromPolicies(object targetObject)
        {
            if (targetObject == null)
            {
                throw new ArgumentNullException(nameof(targetObject));
            }

            // A new helper per call means the settings version is read at most once per call and
            // read again on the next call.
            var workerState = new PolicyWorkerStateful(this.Settings);
            var x = this.Settings as ISupportInitialize;
            if (x != null)
            {
                // BeginInit brackets all lookups when the provider supports it; EndInit is in
                // finally, so it runs even if the loop throws.
                x.BeginInit();
            }

            try
            {
                foreach (var type in EnumerateBaseTypes(targetObject.GetType()))
                {
                    foreach (var propertyInfo in type.GetProperties(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance))
                    {
                        if (propertyInfo.CanWrite)
                        {
                            // Cleared so that a failure before a value is picked logs null rather
                            // than the previous property's value.
                            this.currentSelectedValue = default(IHasValue);
                            try
                            {
                                this.UpdatePolicySetting(workerState, targetObject, propertyInfo);
                            }
                            catch (Exception ex)
                            {
                                // Errors are logged and swallowed per property, so the remaining
                                // properties still get processed.
                                if (traceSwitch.TraceError)
                                {
                                    this.trace.TraceError(this.formatter.Format("Error setting property {0}, value {1}: {2}", propertyInfo.Name, this.currentSelectedValue, ex.Message));
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                if (x != null)
                {
                    x.EndInit();
                }
            }
        }

        private void UpdatePolicySetting(PolicyWorkerStateful state, object targetObject, PropertyInfo propertyInfo)
        {
            object valueSet;
            var selectedValue = this.currentSelectedValue;

            var targetType = propertyInfo.PropertyType;
            bool targetNullable;
            // Nullable<T> is unwrapped so lookups and conversion use T; for example, int? gives
            // targetType int with targetNullable true, which lets a null value stay null.
            if (targetType.IsGenericType && targetType.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                targetType = Nullable.GetUnderlyingType(targetType);
                targetNullable = true;
            }
            else
            {
                targetNullable = false;
            }

            object propDefaultValue = default(object);
            Attribute attr = null;

            var valueKey = default(ValueKey);
            var mayNeedConvert = false;
            FieldInfo trackEnforced = default(FieldInfo);
            var rangeAttributeLoaded = false;
            AllowedRangeAttribute rangeAttribute = default(AllowedRangeAttribute);

            var defaultValueAttributes = propertyInfo.GetCustomAttributes(typeof(DefaultValueAttribute), false);

            if (defaultValueAttributes.Length > 0)
            {
                attr = (Attribute)defaultValueAttributes[0];
                propDefaultValue = ((DefaultValueAttribute)attr).Value;
            }

            ServerConfigurableSettingAttribute selectedAttribute;

            this.PickValue(propertyInfo, ref selectedValue, ref mayNeedConvert, ref valueKey, ref trackEnforced, ref rangeAttributeLoaded, ref rangeAttribute, out selectedAttribute, targetType, targetNullable, propDefaultValue, state);

            this.currentSelectedValue = selectedValue;

            bool hasValueToSet;
            var setIsDefaultTag = false;
            if (selectedValue != null && selectedValue.HasValue)
            {
                valueSet = selectedValue.Value;
                hasValueToSet = true;
            }
            else
            {
                // No policy matched, so selectedAttribute is the first attribute. A default is
                // applied only if that attribute sets SetDefaultValue; otherwise the property is
                // left untouched.
                if (selectedAttribute != null && selectedAttribute.SetDefaultValue)
                {
                    // A non-null DefaultValueAttribute value beats the server attribute's
                    // DefaultValue. Otherwise the latter is used, and attr is switched so the
                    // trace names it as the source.
                    if (propDefaultValue == null)
                    {
                        attr = selectedAttribute; // hide DefaultValueAttribute
                        propDefaultValue = selectedAttribute.DefaultValue;
                        // A still-null default for a non-nullable property becomes string.Empty
                        // for string, or the zero value for value types (for example 0 for int);
                        // other reference types stay null.
                        if (!targetNullable && propDefaultValue == null)
                        {
                            if (targetType == typeof(string))
                            {
                                propDefaultValue = string.Empty;
                            }
                            else if (targetType.IsValueType)
                            {
                                propDefaultValue = Activator.CreateInstance(targetType);
                            }
                        }
                    }

                    hasValueToSet = true;
                    valueSet = propDefaultValue; // may be null

                    setIsDefaultTag = true;
                }
                else
                {
                    hasValueToSet = false;
                    valueSet = null;
                }

                if (hasValueToSet)
                {
                    // Attribute defaults can be of any type, such as a string "5" for an int
                    // property, so non-null ones always go through ConvertSetValue.
                    mayNeedConvert = true;

                    if (traceSwitch.TraceInfo)
                    {
                        this.trace.TraceInformation(this.formatter.Format("Setting value of property '{0}'/ValueKey '{1}' to '{2}', source policy '{3}'", propertyInfo.Name, valueKey, valueSet, attr.GetType().FullName));
                    }
                }
            }

            if (hasValueToSet)
            {
                if (mayNeedConvert && valueSet != null)
                {
                    // If ConvertSetValue throws, the assignment inside the lambda does not happen,
                    // so valueSet is not replaced.
                    Utils.ExecuteAndLogError(() => valueSet = ConvertSetValue(valueSet, targetType));
                }

                propertyInfo.SetValue(targetObject, valueSet, null);

                // The tracking field is set only for values that came from a policy, never for
                // defaults.
                if (!setIsDefaultTag && trackEnforced != null)
                {
                    trackEnforced.SetValue(targetObject, true);
                }
            }
        }

        /// <summary>
        /// Coerces a non-null value to targetType. Enum names parse case-insensitively and numbers
        /// go through Enum.ToObject. For other types, a string[] is first joined with
        /// Environment.NewLine, and anything still not assignable goes through Convert.ChangeType
        /// with the invariant culture, so "1.5" becomes 1.5 under any current culture.
        /// </summary>
        private static object ConvertSetValue(object valueSet, Type targetType)
        {
            if (targetType.IsEnum)
            {
                // custom behavior: if string set = enum string
                var enumContent = valueSet as string;
                if (enumContent != null)
                {
                    valueSet = Enum.Parse(targetType, enumContent, true);
                }
                else if (!targetType.IsAssignableFrom(valueSet.GetType()))
                {
                    // enum: number is used (native)
                    valueSet = Enum.ToObject(targetType, valueSet);
                }
            }
            else if (!targetType.IsAssignableFrom(valueSet.GetType()))
            {
                var valueSetAsStringArray = valueSet as string[];
                if (valueSetAsStringArray != null)
                {
                    valueSet = string.Join(Environment.NewLine, valueSetAsStringArray);
                }

                if (!targetType.IsAssignableFrom(valueSet.GetType()))
                {
                    valueSet = Convert.ChangeType(valueSet, targetType, CultureInfo.InvariantCulture);
                }
            }

            return valueSet;
        }

        /// <summary>
        /// Tries each ServerConfigurableSettingAttribute, inherited ones included, and stops at the
        /// first whose lookup has a value. With no match, selectedAttribute becomes the first
        /// attribute, or null if there are none. Range state is passed by ref so
        /// AllowedRangeAttribute is read at most once per property.
        /// </summary>
        private void PickValue(PropertyInfo propInfo, ref IHasValue selectedValue, ref bool mayNeedConvert, ref ValueKey valueKey, ref FieldInfo trackEnforced, ref bool rangeAttributeLoaded, ref AllowedRangeAttribute rangeAttribute, out ServerConfigurableSettingAttribute selectedAttribute, Type targetType, bool targetNullable, object propDefaultValue, PolicyWorkerStateful state)
        {
            selectedAttribute = null;

            ServerConfigurableSettingAttribute firstServerConfigurableAttribute = null;
            var propertyAttribs = propInfo.GetCustomAttributes(typeof(ServerConfigurableSettingAttribute), true);
            foreach (ServerConfigurableSettingAttribute attr in propertyAttribs)
            {
                if (firstServerConfigurableAttribute == null)
                {
                    firstServerConfigurableAttribute = attr;
                }

                var legacyCompatibilityData = attr.LegacyCompatibilityData;
                string xPath = null;
                // LegacyCompatibilityData holds version|xpath pairs, scanned from the last pair
                // backwards; the first pair whose version exceeds the current one supplies the
                // XPath. For example, "10|old/a|5|old/b" picks old/b at version 3 and old/a at
                // version 7, and at version 12 falls back to attr.XPath.
                if (!string.IsNullOrEmpty(legacyCompatibilityData))
                {
                    var curVersion = state.Version;

                    // A version of 0 or below, which includes the case where none is stored, skips
                    // legacy paths.
                    if (curVersion > 0)
                    {
                        var fmtsep = legacyCompatibilityData.Split('|');
                        // An odd field count causes the whole list to be ignored.
                        if (fmtsep.Length % 2 == 0)
                        {
                            for (var i = fmtsep.Length - 2; i >= 0; i -= 2)
                            {
                                var version = 0;
                                // NumberStyles.None accepts digits only, so a signed, padded or
                                // non-numeric version skips its pair.
                                if (int.TryParse(fmtsep[i], NumberStyles.None, CultureInfo.InvariantCulture, out version) && version > curVersion)
                                {
                                    xPath = fmtsep[i + 1];
                                    break;
                                }
                            }
                        }
                    }
                }

                if (string.IsNullOrEmpty(xPath))
                {
                    xPath = attr.XPath;
                }

                valueKey = new ValueKey(propInfo.Name, xPath);

                // Reset per attribute so that only the lookup about to run sets it.
                mayNeedConvert = false;

                state.FindSelectedValue(propInfo, valueKey, targetNullable, targetType, ref selectedValue, ref mayNeedConvert, ref rangeAttributeLoaded, ref rangeAttribute, attr, propDefaultValue);

                if (selectedValue != null && selectedValue.HasValue)
                {
                    if (!string.IsNullOrEmpty(attr.TrackIsEnforcedVarName))
                    {
                        // Found by name among the non-public instance fields of the declaring
                        // type; an unknown name gives null and so no tracking.
                        trackEnforced = propInfo.DeclaringType.GetField(attr.TrackIsEnforcedVarName, BindingFlags.NonPublic | BindingFlags.Instance);
                    }

                    if (traceSwitch.TraceInfo)
                    {
                        // String arrays are joined with ';' so the trace shows their elements.
                        this.trace.TraceInformation(this.formatter.Format("Setting value of property '{0}'/ValueKey '{1}' to '{2}', source policy '{3}'", propInfo.Name, valueKey, selectedValue.Value as string[] == null ? (object)selectedValue.Value : string.Join(";", (string[])selectedValue.Value), ((IHasSourceInfo)selectedValue).SourceInfo));
                    }

                    selectedAttribute = attr;
                    break;
                }
            }

            if (selectedAttribute == null)
            {
                selectedAttribute = firstServerConfigurableAttribute;
            }
        }
    }
}

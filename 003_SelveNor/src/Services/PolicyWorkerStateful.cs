/*
 * Performs the type-specific value lookups for one PolicyWorker pass, reading from the
 * ISharedSettingsValueProvider it was created with. FindSelectedValue dispatches on the unwrapped
 * property type to a bool, int, string array or untyped lookup. Along the way it applies null
 * defaults, numeric scaling, range checks and string splitting. The settings version used to
 * choose legacy XPaths is read lazily and cached for the instance's lifetime.
 */
using System;
using System.Linq;
using System.Reflection;
using SelveNor.Settings;

namespace SelveNor.Services
{
    /// <summary>
    /// Not thread-safe (because no thread checking *but* also because of the Version property).
    /// </summary>
    internal class PolicyWorkerStateful
    {
        private readonly ISharedSettingsValueProvider _settings;

        private int? version;

        public ISharedSettingsValueProvider Settings
        {
            get
            {
                return this._settings;
            }
        }

        public PolicyWorkerStateful(ISharedSettingsValueProvider settings)
        {
            this._settings = settings;
        }

        /// <summary>
        /// Reads user/version_numeric on first access only and caches it in version. A missing or
        /// null value counts as 0, which PolicyWorker treats as no version.
        /// </summary>
        public int Version
        {
            get
            {
                if (!this.version.HasValue)
                {
                    var valueKey = new ValueKey()
                    {
                        XPath = "user/version_numeric"
                    };

                    var versionValue = this.Settings.GetValueInt32(valueKey);

                    this.version = versionValue.Value ?? 0;
                }

                return this.version.Value;
            }
        }

        /// <summary>
        /// Looks up an int and normalises it: null becomes 0 for non-nullable properties, numeric
        /// attributes scale it by Factor, and the result is then checked against the property's
        /// AllowedRangeAttribute.
        /// </summary>
        private ValueSet<int?> FindSelectedValueInt(PropertyInfo propInfo, ValueKey valueKey, bool targetNullable, ServerConfigurableSettingAttribute attr,
            ref bool rangeAttributeLoaded, ref AllowedRangeAttribute rangeAttribute)
        {
            var valueSet = this.Settings.GetValueInt32(valueKey);

            if (valueSet.HasValue)
            {
                var valueAsInt = valueSet.Value;

                if (!targetNullable)
                {
                    valueAsInt = valueAsInt ?? 0;
                }

                var avail = true;
                // A null kept for an int? property skips scaling and range checks.
                if (valueAsInt.HasValue)
                {
                    var value = valueAsInt.Value;

                    var propSrvNRAttr = attr as ServerConfigurableNumericSettingAttribute;
                    if (propSrvNRAttr != null)
                    {
                        // Scaled before the range check, so the bounds apply to the scaled number;
                        // the product is cast back to int.
                        value = (int)(value * propSrvNRAttr.Factor);
                    }

                    // The flag and result are shared by ref across PickValue's attempts, so the
                    // attribute is fetched once per property.
                    if (!rangeAttributeLoaded)
                    {
                        rangeAttributeLoaded = true;
                        var rngFunc = propInfo.GetCustomAttributes(typeof(AllowedRangeAttribute), false);

                        if (rngFunc.Length > 0)
                        {
                            rangeAttribute = (AllowedRangeAttribute)rngFunc[0];
                        }
                    }

                    if (rangeAttribute != null)
                    {
                        // Min applies only when positive. Below it, SetDefaultValue yields the
                        // larger of DefaultValue and Min; for example, Min 10, DefaultValue 5 and
                        // value 3 give 10. Without SetDefaultValue, the value is dropped.
                        if (rangeAttribute.Min > 0 && rangeAttribute.Min > value)
                        {
                            if (attr.SetDefaultValue)
                            {
                                value = Math.Max(rangeAttribute.DefaultValue, rangeAttribute.Min);
                            }
                            else
                            {
                                avail = false;
                            }
                        }
                        else if (rangeAttribute.Max > rangeAttribute.Min && value > rangeAttribute.Max)
                        {
                            // Max applies only when it is above Min. Above it, DefaultValue is
                            // used if positive and within Min..Max, else Max; for example, Min 1,
                            // Max 100 and value 500 give 50 for DefaultValue 50 and 100 for
                            // DefaultValue 0.
                            if (attr.SetDefaultValue)
                            {
                                if (rangeAttribute.DefaultValue > 0 && rangeAttribute.DefaultValue >= rangeAttribute.Min && rangeAttribute.DefaultValue <= rangeAttribute.Max)
                                {
                                    value = rangeAttribute.DefaultValue;
                                }
                                else
                                {
                                    value = rangeAttribute.Max;
                                }
                            }
                            else
                            {
                                avail = false;
                            }
                        }
                    }

                    if (avail)
                    {
                        valueAsInt = value;
                    }
                }

                if (avail)
                {
                    valueSet = new ValueSet<int?>(valueAsInt, valueSet.SourceInfo);
                }
                else
                {
                    // A rejected value discards the whole lookup, including its source info.
                    valueSet = default(ValueSet<int?>);
                }
            }

            return valueSet;
        }

        internal void FindSelectedValue(PropertyInfo propInfo, ValueKey valueKey, bool targetNullable, Type targetType, ref IHasValue selectedValue, ref bool mayNeedConvert, ref bool rangeAttributeLoaded, ref AllowedRangeAttribute rangeAttribute, ServerConfigurableSettingAttribute attr, object propDefaultValue)
        {
            // targetType is already unwrapped from Nullable, so bool and bool? both take this
            // branch.
            if (targetType == typeof(bool))
            {
                selectedValue = this.GetValueBool(valueKey, propDefaultValue, targetNullable);
            }
            else if (targetType == typeof(int))
            {
                selectedValue = this.FindSelectedValueInt(propInfo, valueKey, targetNullable, attr, ref rangeAttributeLoaded, ref rangeAttribute);
            }
            else if (targetType == typeof(string[]))
            {
                var multipleStringAttr = attr as ServerConfigurableStringArraySettingAttribute;
                var rtfv2 = false;

                // With separators declared, the raw value is read, falling back to the property's
                // default. A string value is split on any separator character, trimmed and
                // stripped of empty entries; for example, separators ";," turn " a; b,,c" into a,
                // b and c.
                if (multipleStringAttr != null && !string.IsNullOrEmpty(multipleStringAttr.ValueSeparators))
                {
                    var valueSettingString = this.Settings.GetValue(valueKey);
                    if (!valueSettingString.HasValue && propDefaultValue != null)
                    {
                        valueSettingString = new ValueSet<object>(propDefaultValue, valueSettingString.SourceInfo);
                    }

                    if (valueSettingString.HasValue)
                    {
                        rtfv2 = true;

                        var sz = valueSettingString.Value as string;
                        if (sz != null)
                        {
                            valueSettingString.Value = sz.Split(multipleStringAttr.ValueSeparators.ToCharArray()).Select(sx => sx.Trim()).Where(sx => !string.IsNullOrEmpty(sx)).ToArray();
                            selectedValue = valueSettingString;
                        }
                    }
                }

                // Without separators, or with neither a raw value nor a default, the provider's
                // own array lookup is used.
                if (!rtfv2)
                {
                    selectedValue = this.Settings.GetValueArray(valueKey);
                }
            }
            else
            {
                selectedValue = this.Settings.GetValue(valueKey);
                // Values of any other type come back untyped, so PolicyWorker runs ConvertSetValue
                // on them.
                mayNeedConvert = true;
            }
        }

        /// <summary>
        /// A present but null bool falls back to a bool DefaultValueAttribute value, then to false
        /// for non-nullable properties; bool? keeps null.
        /// </summary>
        private IHasValue GetValueBool(ValueKey valueKey, object propDefaultValue, bool targetNullable)
        {
            var boolValue = this.Settings.GetValueBool(valueKey);
            if (boolValue.HasValue)
            {
                if (!boolValue.Value.HasValue)
                {
                    if (propDefaultValue is bool)
                    {
                        boolValue = new ValueSet<bool?>((bool)propDefaultValue, boolValue.SourceInfo);
                    }
                    else if (!targetNullable)
                    {
                        boolValue = new ValueSet<bool?>(false, boolValue.SourceInfo);
                    }
                }
            }

            return boolValue;
        }
    }
}

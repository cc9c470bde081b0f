/*
 * Reads one setting for a configurable property and shapes it by the property's type. Bool values
 * fall back to the property default, int values are scaled and checked against an
 * AllowedRangeAttribute, and string arrays can be split from a single separated string. Any other
 * type is returned raw with a conversion flag. The caller keeps the range-attribute lookup state
 * across calls through ref parameters, so the attribute is read from the property at most once.
 */
using System;
using System.Linq;
using System.Reflection;
using SelveNor.Logic.Policy;
using SelveNor.Settings;
using SelveNor.Utility;

namespace SelveNor.Services
{
    internal class PolicyWorkerStateful
    {
        private readonly ISharedSettingsValueProvider _settings;
        /// <summary>
        /// Cache for Version; null until the first read.
        /// </summary>
        private int? version;

        public ISharedSettingsValueProvider Settings
        {
            get { return _settings; }
        }

        public PolicyWorkerStateful(ISharedSettingsValueProvider settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// Read once from "user/version_numeric". A missing or null value becomes 0, and later
        /// reads return the cached number.
        /// </summary>
        public int Version
        {
            get
            {
                if (!version.HasValue)
                {
                    const string CKeyUserVersion = "user/version_numeric";
                    var valueVersion = Settings.GetValueInt32(new ValueKey() { XPath = CKeyUserVersion });

                    version = valueVersion.Value ?? 0;
                }

                return version.Value;
            }
        }

        /// <summary>
        /// Returns the setting with its value adjusted, or an empty ValueSet when the value is
        /// rejected. An absent setting is returned unchanged.
        /// </summary>
        private ValueSet<int?> FindSelectedValueInt(PropertyInfo propInfo, ValueKey valueKey, bool targetNullable, ServerConfigurableSettingAttribute attr, ref bool rangeAttributeLoaded, ref AllowedRangeAttribute rangeAttribute)
        {
            var scValue = Settings.GetValueInt32(valueKey);
            if (scValue.HasValue)
            {
                var val = scValue.Value;
                // For a non-nullable target, a present-but-null value becomes 0 and still goes
                // through the range check.
                if (!targetNullable)
                    val = val.GetValueOrDefault();
 
                bool accept = true;
                if (val.HasValue)
                {
                    var realVal = val.Value;
                    var numAttNew = attr as ServerConfigurableNumericSettingAttribute;
                    // The factor scales the raw setting before range checks, for example a setting
                    // of 5 with Factor 1000 becomes 5000.
                    if (numAttNew != null)
                        realVal = (int)(realVal * numAttNew.Factor);

                    if (!rangeAttributeLoaded)
                    {
                        rangeAttributeLoaded = true;
                        // so, only attribute and not attribute array
                        var att = propInfo.GetCustomAttributes(typeof(AllowedRangeAttribute), false);
                        if (att.Length > 0)
                            rangeAttribute = (AllowedRangeAttribute)att[0];
                    }
                    if (rangeAttribute != null)
                    {
                        // With Min 10, Max 100 and Default 50: a value of 5 becomes max(50, 10) =
                        // 50 if SetDefaultValue is set, and is rejected otherwise. The minimum is
                        // enforced only when Min > 0.
                        if ((rangeAttribute.Min > 0) && (rangeAttribute.Min > realVal))
                        {
                            if (attr.SetDefaultValue)
                                realVal = Math.Max(rangeAttribute.DefaultValue, rangeAttribute.Min);
                            else accept = false;
                        }
                        else if ((rangeAttribute.Max > rangeAttribute.Min) && (realVal > rangeAttribute.Max))
                        {
                            if (attr.SetDefaultValue)
                            {
                                if (
                                    rangeAttribute.DefaultValue > 0 &&
                                    rangeAttribute.DefaultValue >= rangeAttribute.Min &&
                                    rangeAttribute.DefaultValue <= rangeAttribute.Max
                                    )
                                    realVal = rangeAttribute.DefaultValue;
                                else 
                                    realVal = rangeAttribute.Max;
                            }
                            else accept = false;
                        }
                    }
                    if (accept)
                        val = realVal;
                }

                if (accept)
                    scValue = new ValueSet<int?>(val, scValue.SourceInfo);
                else scValue = new ValueSet<int?>();
            }
            return scValue;
        }

        /// <summary>
        /// Dispatches on the target type. mayNeedConvert is set only for the fallback branch, and
        /// the range state is only used for int targets.
        /// </summary>
        internal void FindSelectedValue(PropertyInfo propInfo, ValueKey valueKey, bool targetNullable, Type targetType, ref IHasValue selectedValue, ref bool mayNeedConvert, ref bool rangeAttributeLoaded, ref AllowedRangeAttribute rangeAttribute, ServerConfigurableSettingAttribute attr, object propDefaultValue)
        {
            if (targetType == typeof(bool))
            {
                selectedValue = GetValueBool(valueKey, propDefaultValue, targetNullable);
            }
            else if (targetType == typeof(int))
            {
                selectedValue =  FindSelectedValueInt(propInfo, valueKey, targetNullable, attr, ref rangeAttributeLoaded, ref rangeAttribute);
            }
            else if (targetType == typeof(string[]))
            {
                var ca = attr as ServerConfigurableStringArraySettingAttribute;
                var stringSetAsEntrySeparator = false;
                // Separator splitting applies only when the attribute names separators. The
                // configured value is used first and the property default when the setting is
                // absent.
                if (ca != null && !string.IsNullOrEmpty(ca.ValueSeparators))
                {
                    var value = Settings.GetValue(valueKey);
                    if (!value.HasValue && propDefaultValue != null)
                        value = new ValueSet<object>(propDefaultValue, value.SourceInfo);
                    if (value.HasValue)
                    {
                        stringSetAsEntrySeparator = true;
                        var sr = value.Value as string;
                        if (sr != null)
                        {
                            // For example, "a; b;;c" with separators ";" gives ["a", "b", "c"]:
                            // parts are trimmed and empty ones dropped.
                            value.Value = sr.Split(ca.ValueSeparators.ToCharArray())
                                .Select(sx => sx.Trim())
                                .Where(sx => !string.IsNullOrEmpty(sx))
                                .ToArray();
                            selectedValue = value;
                        }
                    }
                }
                if (!stringSetAsEntrySeparator)
                    selectedValue = Settings.GetValueArray(valueKey);
            }
            else
            {
                // The raw object is returned, and the caller is told to convert it to the target
                // type.
                selectedValue = Settings.GetValue(valueKey);
                mayNeedConvert = true;
            }
        }

        /// <summary>
        /// A setting that is present but null takes the property default if that is a bool,
        /// otherwise false for a non-nullable target. A nullable target without a bool default
        /// keeps null, and an absent setting is returned as is.
        /// </summary>
        private IHasValue GetValueBool(ValueKey valueKey, object propDefaultValue, bool targetNullable)
        {
            var bScValue = Settings.GetValueBool(valueKey);
            if (bScValue.HasValue && !bScValue.Value.HasValue)
            {
                if (propDefaultValue is bool)
                    bScValue = new ValueSet<bool?>((bool)propDefaultValue, bScValue.SourceInfo);
                else if (!targetNullable)
                    bScValue = new ValueSet<bool?>(false, bScValue.SourceInfo);
            }

            return bScValue;
        }
    }
}

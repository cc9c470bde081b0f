using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SelveNor.Settings
{
    /// <summary>
    /// The SettingsHelper class contains extension methods to read policy settings.
    /// 
    /// Normal usage pattern would be
    /// int maxConcurrentTransfers = this.settings.GetIntPolicySetting("MaximumConcurrentTransfers");
    /// </summary>
    public static class SettingsHelper
    {
        /// <summary>
        /// Each character is its own separator, so "a; b,c" splits into "a", "b" and "c". A value
        /// that holds a space can't be read with the defaults.
        /// </summary>
        public const string DefaultStringArraySeparators = ";, ";
        
        /// <summary>
        /// Attempts to read a policy setting as an enum value
        /// </summary>
        /// <typeparam name="T">Enum type</typeparam>
        /// <param name="keyName">Key of the Setting to look for</param>
        /// <returns>The parsed enum value, if found; otherwise null</returns>
        public static T? GetEnumPolicySetting<T>(this ISharedSettingsValueProvider settings, string keyName) where T : struct
        {
            ValidateSettings(settings);
            return ParseAsEnum<T>(settings.GetValue(new ValueKey(keyName)).Value);
        }

        /// <summary>
        /// Try to parse a value as an enum, either by name or by its numeric value.
        /// </summary>
        /// <typeparam name="T">Enum type</typeparam>
        /// <param name="value">value to parse</param>
        /// <returns>Nullable parsed enum.  Null if the value could not be parsed.</returns>
        public static T? ParseAsEnum<T>(object value) where T : struct
        {
            // A string goes to enum name parsing first, so "3" and "Read" both resolve here.
            // Whitespace or empty strings skip to the numeric path.
            if (value as string is string strValue && !string.IsNullOrWhiteSpace(strValue))
            {
                // Enum.TryParse is case-sensitive here, and it also accepts numeric text and
                // comma-joined flag names. It does not check that the result is a defined member.
                if (Enum.TryParse<T>(strValue, out T ret))
                {
                    return ret;
                }
            }

            if (value != null)
            {
                // Non-string values, such as boxed numbers from JSON, go through the shared Int32
                // conversion. Strings that failed name parsing also get this second chance.
                var val = CustomSettingsHelper.GetValueInt32(new ValueSet<object>{ Value = value });
                if (val.Value.HasValue)
                {
                    // Enum.ToObject accepts any integer even if no member has that value, so
                    // callers can get undefined enum values.
                    return (T)Enum.ToObject(typeof(T), val.Value.Value);
                }
            }

            return null;
        }

        private static void ValidateSettings(ISharedSettingsValueProvider settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }
        }
        
        /// <summary>
        /// Returns an int policy value.
        /// Calling this returns a nullable int, because the key is not guaranteed to be in the settings.
        /// </summary>
        /// <param name="keyName">Key of the Setting to look for</param>
        /// <returns>Integer value of the key</returns>
        public static int? GetIntPolicySetting(this ISharedSettingsValueProvider settings, string keyName)
        {
            ValidateSettings(settings);
            return settings.GetValueInt32(new ValueKey(keyName)).Value;
        }

        /// <summary>
        /// Returns a string policy value.
        /// If the key is not present, a null value is returned.
        /// </summary>
        /// <param name="keyName">Key of the Setting to look for</param>
        /// <returns>String value of the key</returns>
        public static string GetStringPolicySetting(this ISharedSettingsValueProvider settings, string keyName)
        {
            ValidateSettings(settings);
            return settings.GetValue(new ValueKey(keyName)).Value as string;
        }

        /// <summary>
        /// Returns a bool policy value.
        /// Calling this returns a nullable bool, because the key is not guaranteed to be in the settings.
        /// </summary>
        /// <param name="keyName">Key of the Setting to look for</param>
        /// <returns>Bool value of the key</returns>
        public static bool? GetBoolPolicySetting(this ISharedSettingsValueProvider settings, string keyName)
        {
            ValidateSettings(settings);
            return settings.GetValueBool(new ValueKey(keyName)).Value;
        }

        /// <summary>
        /// Returns a string array policy value.
        /// 
        /// The value is expected to be encoded with one or more delimiters.  The separators are specified in the
        /// DefaultStringArraySeparators constant.  The delimiters can be ';' ',' or ' '
        ///
        /// If the key is not present, a null value is returned.
        /// </summary>
        /// <param name="keyName">Key of the Setting to look for</param>
        /// <returns>String values of the key</returns>
        public static string[] GetStringArrayPolicySetting(this ISharedSettingsValueProvider settings, string keyName)
        {
            ValidateSettings(settings);
            return GetStringArrayPolicySetting(settings, keyName, null);
        }

        /// <summary>
        /// Returns a string array policy value.
        /// 
        /// The value is expected to be encoded with one or more delimiters.  If no separators are given, the
        /// DefaultStringArraySeparators constant is used.  The default delimiters are ';' ',' or ' '
        ///
        /// If the key is not present, a null value is returned.
        /// </summary>
        /// <param name="keyName">Key of the Setting to look for</param>
        /// <param name="separators">String containing separator characters to use</param>
        /// <returns>String values of the key</returns>
        public static string[] GetStringArrayPolicySetting(this ISharedSettingsValueProvider settings, string keyName, string separators)
        {
            ValidateSettings(settings);
            object propertyValue = settings.GetValue(new ValueKey(keyName)).Value;
            return ParseValueAsStringArray(propertyValue, separators);
        }

        /// <summary>
        /// Returns an IEnumerable of Enum values from policy string.
        /// </summary>
        /// <typeparam name="T">The type of the enum</typeparam>
        /// <param name="keyName">Key of the Setting to look for</param>
        /// <returns>An IEnumerable of Enum values of key</returns>
        public static IEnumerable<T> GetEnumArrayPolicySetting<T>(this ISharedSettingsValueProvider settings, string keyName) where T : struct
        {
            // Unlike the other readers, this one does not call ValidateSettings. Because it is an
            // iterator, nothing runs until enumeration starts.
            object propertyValue = settings.GetValue(new ValueKey(keyName)).Value;
            var stringValues = ParseValueAsStringArray(propertyValue, null);

            // Null means the value was neither a string array nor non-blank text. A single raw
            // value such as a number is then tried as one enum.
            if (stringValues is not null)
            {
                foreach (var s in stringValues)
                {
                    // Entries that fail to parse are dropped silently, so "A;bogus;B" yields only
                    // A and B.
                    var enumValue = ParseAsEnum<T>(s);
                    if (enumValue.HasValue)
                    {
                        yield return enumValue.Value;
                    }
                }
            }
            else
            {
                var enumValue = ParseAsEnum<T>(propertyValue);
                if (enumValue.HasValue)
                {
                    yield return enumValue.Value;
                }
            }
        }

        private static string[] ParseValueAsStringArray(object value, string? separators)
        {
            // An already split array is returned as is, with no trimming or removal of empty
            // entries, and the separators are ignored.
            if (value as string[] is string[] array)
            {
                return array;
            }

            if (value as string is string strValue && !string.IsNullOrWhiteSpace(strValue))
            {
                // A null or whitespace-only separator string falls back to the defaults. A space
                // cannot be the only custom separator.
                var separatorChars = (string.IsNullOrWhiteSpace(separators) ? DefaultStringArraySeparators : separators).ToCharArray();
                // RemoveEmptyEntries collapses runs such as "a;;b" or "a, b" into two items.
                // Entries are not trimmed beyond that.
                return strValue.Split(separatorChars, StringSplitOptions.RemoveEmptyEntries);
            }

            return null;
        }

        /// <summary>
        /// An overload for SharedSettings, so the wrappers below fail on a null wrapper before they
        /// touch its Settings.
        /// </summary>
        private static void ValidateSettings(SharedSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }
        }

        /// <summary>
        /// Returns an int policy value from the shared settings.
        ///
        /// Calling this returns a nullable int, because it will return null if the value wasn't present.
        /// </summary>
        /// <param name="keyName">Key of the int value to look for</param>
        /// <returns>The int value from the shared settings.  Or null.</returns>
        public static int? GetIntPolicySetting(this SharedSettings settings, string keyName)
        {
            ValidateSettings(settings);
            return GetIntPolicySetting(settings.Settings, keyName);
        }
                
        /// <summary>
        /// Returns an Enum policy value from the shared settings.
        ///
        /// Calling this returns a nullable enum, because it will return null if the value wasn't present
        /// or could not be parsed.
        /// </summary>
        /// <param name="keyName">Key of the enum value to look for</param>
        /// <returns>The enum value from the shared settings.  Or null.</returns>
        public static T? GetEnumPolicySetting<T>(this SharedSettings settings, string keyName) where T : struct
        {
            ValidateSettings(settings);
            return GetEnumPolicySetting<T>(settings.Settings, keyName);
        }

        /// <summary>
        /// Returns a string policy value from the shared settings.
        /// </summary>
        /// <param name="keyName">Key of the string value to look for</param>
        /// <returns>The string value from the shared settings.  Or null.</returns>
        public static string GetStringPolicySetting(this SharedSettings settings, string keyName)
        {
            ValidateSettings(settings);
            return GetStringPolicySetting(settings.Settings, keyName);
        }

        /// <summary>
        /// Returns a string array policy value from the shared settings.
        /// 
        /// The value is expected to be encoded with one or more delimiters.  The separators are specified in the
        /// DefaultStringArraySeparators constant.  The delimiters can be ';' ',' or ' '
        ///
        /// A null value is returned if the key is not found in the shared settings.
        /// </summary>
        /// <param name="keyName">Key of the Setting to look for</param>
        /// <returns>String values of the key</returns>
        public static string[] GetStringArrayPolicySetting(this SharedSettings settings, string keyName)
        {
            ValidateSettings(settings);
            return GetStringArrayPolicySetting(settings.Settings, keyName);
        }

        /// <summary>
        /// The cache is keyed by the exact pattern text and shared for the life of the process.
        /// Failed patterns are cached as null, so they are not retried or logged again. Nothing is
        /// ever evicted.
        /// </summary>
        private static ConcurrentDictionary<string, Regex?> cachedRegexes = new ConcurrentDictionary<string, Regex?>();

        private static Regex? GetRegexOrLogError(string regex)
        {
            // A pattern that fails to compile becomes null instead of throwing, so one bad entry
            // does not hide the valid ones.
            return Utils.ExecuteAndLogError<Regex?>(
                () => new Regex(regex, RegexOptions.IgnoreCase), 
                null
            );
        }

        /// <summary>
        /// Returns the case-insensitive regex objects built from a string array policy value.
        /// Patterns that cannot be compiled are skipped.
        /// 
        /// The value is expected to be encoded with one or more delimiters. The separators are specified in the
        /// DefaultStringArraySeparators constant. The delimiters can be ';' ',' or ' '
        ///
        /// If the key is not present, no regexes are returned.
        /// </summary>
        /// <param name="keyName">Key of the Setting to look for</param>
        /// <returns>Regex values of the key</returns>
        public static IEnumerable<Regex> GetRegexArrayPolicySetting(this SharedSettings settings, string keyName)
        {
            var arrayValue = GetStringArrayPolicySetting(settings, keyName);

            if (arrayValue is null)
            {
                yield break;
            }

            // The cache is only reached while the sequence is being enumerated. GetOrAdd may call
            // the factory more than once under contention, but only one result is stored.
            var regexes = arrayValue.Select(
                (k) => cachedRegexes.GetOrAdd(k, GetRegexOrLogError)
            );

            foreach (Regex rgx in regexes)
            {
                // Null entries are the cached failures, and they are skipped here.
                if (rgx is not null)
                {
                    yield return rgx;
                }
            }
        }

        /// <summary>
        /// Returns a string array policy value from the shared settings.
        /// 
        /// A null value is returned if the key is not found in the shared settings.
        /// </summary>
        /// <param name="keyName">Key of the Setting to look for</param>
        /// <param name="separators">String containing separator characters to use</param>
        /// <returns>String values of the key</returns>
        public static string[] GetStringArrayPolicySetting(this SharedSettings settings, string keyName, string separators)
        {
            ValidateSettings(settings);
            return GetStringArrayPolicySetting(settings.Settings, keyName, separators);
        }

        /// <summary>
        /// Returns a bool policy value from the shared settings.
        /// 
        /// A null value is returned if the key is not found in the shared settings.
        /// </summary>
        /// <param name="keyName">Key of the Setting to look for</param>
        /// <returns>bool value of the key</returns>
        public static bool? GetBoolPolicySetting(this SharedSettings settings, string keyName)
        {
            ValidateSettings(settings);
            return GetBoolPolicySetting(settings.Settings, keyName);
        }
    }
}

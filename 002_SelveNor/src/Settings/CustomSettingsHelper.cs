/*
 * Parses name=value settings text into a case-insensitive dictionary. It also converts loosely
 * typed values wrapped in ValueSet into bool, int or string-array form, keeping their SourceInfo.
 * Each converter returns a parameterless ValueSet when the input has no value or cannot be
 * converted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SelveNor.Support.Serialization;

namespace SelveNor.Settings
{
    public static class CustomSettingsHelper
    {
        public static Dictionary<String, String> ParseCustomLines(String settings)
        {
            var dictionary = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
            if (!String.IsNullOrEmpty(settings))
            {
                if (!String.IsNullOrEmpty(settings))
                {
                    // Splitting on each character of Environment.NewLine and dropping empty
                    // entries means a \r\n pair leaves no blank entry between lines.
                    var lines = settings.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    foreach (var line in lines)
                    {
                        // A limit of 2 keeps any later '=' in the value, so "a=b=c" gives name "a"
                        // and value "b=c"; lines without '=' are skipped.
                        var pairs = line.Split(new char[] { '=' }, 2);
                        if (pairs.Length == 2)
                        {
                            var name = pairs[0].Trim();
                            // The first occurrence wins, and the comparer ignores case, so "Key=1"
                            // followed by "key=2" keeps 1.
                            if (!dictionary.ContainsKey(name))
                            {
                                dictionary.Add(name, pairs[1].Trim());
                            }
                        }
                    }
                }
            }

            return dictionary;
        }


        public static ValueSet<bool?> GetValueBool(ValueSet<object> value)
        {
            if (value.HasValue)
            {
                object v = value.Value;
                if (v is bool)
                {
                    return new ValueSet<bool?>((bool)v, value.SourceInfo);
                }
                else
                    try
                    {
                        // Non-bool values go through Convert.ToInt32, so 0 or "0" become false and
                        // any other number becomes true. Text such as "true", or any value that
                        // cannot be converted, throws and falls through to the parameterless
                        // result.
                        return new ValueSet<bool?>(Convert.ToInt32(value.Value, CultureInfo.InvariantCulture) != 0, value.SourceInfo);
                    }
                    catch { }
            }

            return new ValueSet<bool?>();
        }

        public static ValueSet<int?> GetValueInt32(ValueSet<object> value)
        {
            if (value.HasValue)
            {
                try
                {
                    return new ValueSet<int?>(Convert.ToInt32(value.Value, CultureInfo.InvariantCulture), value.SourceInfo);
                }
                catch { }
            }

            return new ValueSet<int?>();
        }

        public static ValueSet<String[]> GetValueArray(ValueSet<object> value)
        {
            if (value.HasValue)
            {
                // Only an actual string array is accepted; a single string or any other collection
                // yields the parameterless result.
                string[] str = value.Value as string[];
                if (str != null)
                {
                    return new ValueSet<String[]>(str, value.SourceInfo);
                }
            }

            return new ValueSet<String[]>();
        }
    }
}

namespace SelveNor.Settings
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text.RegularExpressions;

	/// <summary>
	/// Represents the default set of separators to use when parsing string array.
	/// </summary>
	public static class SettingsHelper
	{
		/// <summary>
		/// Represents the default set of separators to use when parsing string array.
		/// </summary>
		public const string DefaultStringArraySeparators = ";, ";

		/// <summary>
		/// Gets the specified policy setting as an enum.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="settings"></param>
		/// <param name="keyName"></param>
		/// <returns></returns>
		public static T? GetEnumPolicySetting<T>(this ISharedSettingsValueProvider settings, string keyName)
			where T : struct
		{
			ValidateSettings(settings);

			ValueSet<object> value = settings.GetValue(new ValueKey(keyName));
			// An unset key gives a null value, which ParseAsEnum turns into null.
			return ParseAsEnum<T>(value.Value);
		}

		/// <summary>
		/// Attempts ot convert the specified <paramref name="value"/> to an enum value.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="value"></param>
		/// <returns></returns>
		public static T? ParseAsEnum<T>(object value)
			where T : struct
		{
			string stringValue = value as string;
			T enumValue;
			// Names are parsed case-sensitively; a numeric string such as "3" is also accepted by
			// Enum.TryParse.
			if (!string.IsNullOrWhiteSpace(stringValue) && Enum.TryParse(stringValue, out enumValue))
			{
				return enumValue;
			}
			else if (value != null)
			{
				// Non-string values, and strings that failed as names, are retried as integers.
				ValueSet<int?> intValue = CustomSettingsHelper.GetValueInt32(new ValueSet<object>() { Value = value });
				if (intValue.Value.HasValue)
				{
					// Enum.ToObject does not check that the number is a defined member, so
					// out-of-range numbers come back as undefined enum values.
					return (T)Enum.ToObject(typeof(T), intValue.Value.Value);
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
		/// Gets the specified policy setting as an int.
		/// </summary>
		/// <param name="settings"></param>
		/// <param name="keyName"></param>
		/// <returns></returns>
		public static int? GetIntPolicySetting(this ISharedSettingsValueProvider settings, string keyName)
		{
			ValidateSettings(settings);
			return settings.GetValueInt32(new ValueKey(keyName)).Value;
		}

		/// <summary>
		/// Gets the specified policy setting as a string.
		/// </summary>
		/// <param name="settings"></param>
		/// <param name="keyName"></param>
		/// <returns></returns>
		public static string GetStringPolicySetting(this ISharedSettingsValueProvider settings, string keyName)
		{
			ValidateSettings(settings);

			ValueSet<object> value = settings.GetValue(new ValueKey(keyName));
			return value.Value as string;
		}

		/// <summary>
		/// Gets the specified policy setting as a bool?.
		/// </summary>
		/// <param name="settings"></param>
		/// <param name="keyName"></param>
		/// <returns></returns>
		public static bool? GetBoolPolicySetting(this ISharedSettingsValueProvider settings, string keyName)
		{
			ValidateSettings(settings);
			return settings.GetValueBool(new ValueKey(keyName)).Value;
		}

		/// <summary>
		/// Gets the specified policy setting as a string array using the default separators.
		/// </summary>
		/// <param name="settings"></param>
		/// <param name="keyName"></param>
		/// <returns></returns>
		public static string[] GetStringArrayPolicySetting(this ISharedSettingsValueProvider settings, string keyName)
		{
			ValidateSettings(settings);
			// Null separators mean the default set ";, " is used.
			return GetStringArrayPolicySetting(settings, keyName, separators: null);
		}

		/// <summary>
		/// Gets the specified policy setting as a string array.
		/// </summary>
		/// <param name="settings"></param>
		/// <param name="keyName"></param>
		/// <param name="separators">The characters that delimit an element in the returning array.</param>
		/// <returns></returns>
		public static string[] GetStringArrayPolicySetting(this ISharedSettingsValueProvider settings, string keyName, string separators)
		{
			ValidateSettings(settings);

			ValueSet<object> value = settings.GetValue(new ValueKey(keyName));
			object untypedValue = value.Value;

			// A stored string array is returned as is, without splitting or trimming its elements.
			string[] stringArrayValue = untypedValue as string[];
			if (stringArrayValue != null)
			{
				return stringArrayValue;
			}

			string stringValue = untypedValue as string;
			if (!string.IsNullOrWhiteSpace(stringValue))
			{
				// Any one of the separator characters splits, so "a; b,c" with the defaults gives
				// "a", "b" and "c".
				char[] splitChars = (string.IsNullOrWhiteSpace(separators) ? DefaultStringArraySeparators : separators).ToCharArray();
				return stringValue.Split(splitChars, StringSplitOptions.RemoveEmptyEntries);
			}
			else
			{
				// A missing, empty or whitespace-only value yields null, not an empty array.
				return null;
			}
		}

		/// <summary>
		/// Gets the specified policy setting as a collection of enum values (assuming a string array value).
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="settings"></param>
		/// <param name="keyName"></param>
		/// <returns></returns>
		public static IEnumerable<T> GetEnumArrayPolicySetting<T>(this ISharedSettingsValueProvider settings, string keyName)
			where T : struct
		{
			// This method does not validate settings; a null provider fails at this call.
			ValueSet<object> value = settings.GetValue(new ValueKey(keyName));
			object untypedValue = value.Value;
			// The same split rules apply as for string array settings, using the default
			// separators.
			string[] stringArray = ParseValueAsStringArray(untypedValue, separators: null);
			if (stringArray != null)
			{
				foreach (string element in stringArray)
				{
					T? parsedValue = ParseAsEnum<T>(element);
					// Elements that are not valid enum names or numbers are skipped silently.
					if (parsedValue != null)
					{
						yield return parsedValue.Value;
					}
				}
			}
			else
			{
				// A non-string value such as a number is parsed as a single enum value.
				T? parsedValue = ParseAsEnum<T>(untypedValue);
				if (parsedValue != null)
				{
					yield return parsedValue.Value;
				}
			}
		}

		private static string[] ParseValueAsStringArray(object value, string separators)
		{
			string[] stringArrayValue = value as string[];
			if (stringArrayValue != null)
			{
				return stringArrayValue;
			}

			string stringValue = value as string;
			if (!string.IsNullOrWhiteSpace(stringValue))
			{
				char[] splitChars = (string.IsNullOrWhiteSpace(separators) ? DefaultStringArraySeparators : separators).ToCharArray();
				return stringValue.Split(splitChars, StringSplitOptions.RemoveEmptyEntries);
			}
			else
			{
				return null;
			}
		}

		private static void ValidateSettings(SharedSettings settings)
		{
			if (settings == null)
			{
				throw new ArgumentNullException(nameof(settings));
			}
		}

		/// <summary>
		/// Gets the specified policy setting as an int.
		/// </summary>
		/// <param name="settings"></param>
		/// <param name="keyName"></param>
		/// <returns></returns>
		public static int? GetIntPolicySetting(this SharedSettings settings, string keyName)
		{
			ValidateSettings(settings);
			return GetIntPolicySetting(settings.Settings, keyName);
		}

		/// <summary>
		/// Gets the specified policy setting as an enum.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="settings"></param>
		/// <param name="keyName"></param>
		/// <returns></returns>
		public static T? GetEnumPolicySetting<T>(this SharedSettings settings, string keyName)
			where T : struct
		{
			ValidateSettings(settings);
			return GetEnumPolicySetting<T>(settings.Settings, keyName);
		}

		/// <summary>
		/// Gets the specified policy setting as a string.
		/// </summary>
		/// <param name="settings"></param>
		/// <param name="keyName"></param>
		/// <returns></returns>
		public static string GetStringPolicySetting(this SharedSettings settings, string keyName)
		{
			ValidateSettings(settings);
			return GetStringPolicySetting(settings.Settings, keyName);
		}

		/// <summary>
		/// Gets the specified policy setting as a string array.
		/// </summary>
		/// <param name="settings"></param>
		/// <param name="keyName"></param>
		/// <returns></returns>
		public static string[] GetStringArrayPolicySetting(this SharedSettings settings, string keyName)
		{
			ValidateSettings(settings);
			return GetStringArrayPolicySetting(settings.Settings, keyName);
		}

		/// <summary>
		/// Compiled patterns are shared process-wide and keyed by pattern text; entries are never
		/// removed.
		/// </summary>
		private static ConcurrentDictionary<string, Regex> cachedRegexes = new ConcurrentDictionary<string, Regex>();

		private static Regex GetRegexOrLogError(string regex)
		{
			// An invalid pattern is logged and cached as null, so it is not compiled again on
			// later lookups.
			return Utils.ExecuteAndLogError(() => new Regex(regex, RegexOptions.IgnoreCase));
		}

		/// <summary>
		/// Gets the specified policy setting as a collection of regular expressions.
		/// </summary>
		/// <param name="settings"></param>
		/// <param name="keyName"></param>
		/// <returns></returns>
		public static IEnumerable<Regex> GetRegexArrayPolicySetting(this SharedSettings settings, string keyName)
		{
			string[] stringArray = GetStringArrayPolicySetting(settings, keyName);
			if (stringArray != null)
			{
				// Matching ignores case; null entries for invalid patterns are filtered out below.
				foreach (Regex regex in stringArray.Select(k => cachedRegexes.GetOrAdd(k, GetRegexOrLogError)))
				{
					if (regex != null)
					{
						yield return regex;
					}
				}
			}
		}

		/// <summary>
		/// Gets the specified policy setting as a string array.
		/// </summary>
		/// <param name="settings"></param>
		/// <param name="keyName"></param>
		/// <param name="separators">The characters that delimit an element in the returning array.</param>
		/// <returns></returns>
		public static string[] GetStringArrayPolicySetting(this SharedSettings settings, string keyName, string separators)
		{
			ValidateSettings(settings);
			return GetStringArrayPolicySetting(settings.Settings, keyName, separators);
		}

		/// <summary>
		/// Gets the specified policy setting as a bool?.
		/// </summary>
		/// <param name="settings"></param>
		/// <param name="keyName"></param>
		/// <returns></returns>
		public static bool? GetBoolPolicySetting(this SharedSettings settings, string keyName)
		{
			ValidateSettings(settings);
			return GetBoolPolicySetting(settings.Settings, keyName);
		}
	}
}

/*
 * Reads settings from a server response held as nested dictionaries, and falls back to custom
 * key-value lines found under "user/client_custom_settings". Keys are slash-separated paths,
 * walked one level per segment. Each candidate key from a ValueKey is tried in the response and
 * then in the custom lines, and the first hit wins. The typed getters convert the found value
 * through CustomSettingsHelper.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SelveNor.Settings.ValueProviders
{
	public class ResponseDictionarySettingsProvider : ISharedSettingsValueProvider
	{
		private readonly Dictionary<string, object> _values;

		private readonly Dictionary<string, string> customSettings;

		public ResponseDictionarySettingsProvider(Dictionary<string, object> values)
		{
			_values = values;
			ValueSet<object> valueFromDictionary = GetValueFromDictionary("user/client_custom_settings");
			// The custom lines are parsed once, here. A missing or non-string value is passed on
			// as null.
			customSettings = CustomSettingsHelper.ParseCustomLines(valueFromDictionary.Value as string);
		}

		private ValueSet<object> GetValueFromDictionary(string checkKey)
		{
			string[] parts = checkKey.Split('/');
			Dictionary<string, object> dictionary = _values;
			// Intermediate levels may be JObject, which is converted to a dictionary, or already a
			// dictionary. A missing segment or any other value type ends the walk with no value:
			// "user/email" looks up "user", then "email" inside it.
			for (int i = 0; dictionary != null && i < parts.Length - 1; i++)
			{
				string key = parts[i];
				if (dictionary.ContainsKey(key))
				{
					object entry = dictionary[key];
					JObject jObject = entry as JObject;
					if (jObject != null)
					{
						dictionary = ((JObject)jObject).ToObject<Dictionary<string, object>>();
					}
					else
					{
						dictionary = (entry as Dictionary<string, object>);
					}
				}
				else
				{
					dictionary = null;
				}
			}
			if (dictionary != null)
			{
				string lastKey = parts[parts.Length - 1];
				if (dictionary.ContainsKey(lastKey))
				{
					// A key that is present with a null value still counts as found, and its
					// source info is the full path.
					return new ValueSet<object>(dictionary[lastKey], checkKey);
				}
			}
			return default(ValueSet<object>);
		}

		public ValueSet<object> GetValue(ValueKey key)
		{
			foreach (string allKey in key.AllKeys)
			{
				ValueSet<object> valueFromDictionary = GetValueFromDictionary(allKey);
				if (valueFromDictionary.HasValue)
				{
					return valueFromDictionary;
				}
				// The custom lines are checked key by key, so a custom line for the first key
				// beats a response value for the second. Its source info is prefixed "custom:".
				if (customSettings.ContainsKey(allKey))
				{
					return new ValueSet<object>(customSettings[allKey], "custom:" + allKey);
				}
			}
			return default(ValueSet<object>);
		}

		public ValueSet<string[]> GetValueArray(ValueKey key)
		{
			return CustomSettingsHelper.GetValueArray(GetValue(key));
		}

		public ValueSet<bool?> GetValueBool(ValueKey key)
		{
			return CustomSettingsHelper.GetValueBool(GetValue(key));
		}

		public ValueSet<int?> GetValueInt32(ValueKey key)
		{
			return CustomSettingsHelper.GetValueInt32(GetValue(key));
		}
	}
}

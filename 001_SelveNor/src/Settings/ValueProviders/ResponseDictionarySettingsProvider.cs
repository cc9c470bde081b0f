/*
 * Reads settings from a server response dictionary, where keys such as "user/email" are paths
 * through nested dictionaries. Values not found there are looked up in custom settings parsed from
 * the "user/client_custom_settings" text. The typed getters convert the raw value through
 * CustomSettingsHelper.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SelveNor.Settings.ValueProviders {
	public class ResponseDictionarySettingsProvider: ISharedSettingsValueProvider {
		
		readonly Dictionary<string, object> _values;
		private readonly Dictionary<string, string> customSettings;
		
		public ResponseDictionarySettingsProvider(Dictionary<string, object> values) {
			this._values = values;
			
			var customValues = GetValueFromDictionary("user/client_custom_settings");
			customSettings = CustomSettingsHelper.ParseCustomLines (customValues.Value as string);
		}
		
		ValueSet<object> GetValueFromDictionary(string checkKey) {
			var parts = checkKey.Split('/');
			var dict = _values;

			// Last part is a leaf
			for (var i = 0; dict != null && i < parts.Length - 1; i++) {
				var part = parts[i];
				if (dict.ContainsKey(part)) {
					var next = dict[part];
					var o = next as JObject;
					if (o != null) {
						dict = o.ToObject<Dictionary<string, object>> ();
					} else {
						dict = next as Dictionary<string, object>;
					}
				} else {
					dict = null;
				}
			}
			if (dict != null) {
				var lastKey = parts[parts.Length - 1];
				if (dict.ContainsKey(lastKey)) {
					return new ValueSet<object> (dict[lastKey], checkKey);
				}
			}
			return default(ValueSet<object>);
		}

		public ValueSet<object> GetValue(ValueKey key) {
			// Each alternative key is tried in order, checking the response before custom
			// settings, and the first hit wins; its source is prefixed with "custom:" when it came
			// from custom settings.
			foreach (var checkKey in key.AllKeys) {
				var dictionaryValue = GetValueFromDictionary(checkKey);
				if (dictionaryValue.HasValue) {
					return dictionaryValue;
				}
				if (customSettings.ContainsKey(checkKey)) {
					// The value is already in string format, whereas plain values are (or may be in general) of specific format and should be
					// interpreted depending on type of setting being queried
					return new ValueSet<object>(customSettings[checkKey], "custom:" + checkKey);
				}
			}
			return default(ValueSet<object>);
		}

		public ValueSet<String[]> GetValueArray(ValueKey key) {
			return CustomSettingsHelper.GetValueArray(GetValue(key));
		}

		public ValueSet<bool?> GetValueBool(ValueKey key) {
			return CustomSettingsHelper.GetValueBool(GetValue(key));
		}

		public ValueSet<int?> GetValueInt32(ValueKey key) {
			return CustomSettingsHelper.GetValueInt32(GetValue(key));
		}
	}

}

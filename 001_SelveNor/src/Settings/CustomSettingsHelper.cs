namespace SelveNor.Settings
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;

	/// <summary>
	/// Contains helper methods for working with <see cref="SharedSettings"/> with enforced policy settings.
	/// </summary>
	public static class CustomSettingsHelper
	{
		/// <summary>
		/// Parses all lines from the specified <paramref name="settings"/> as <c>key=value</c> custom settings.
		/// </summary>
		/// <param name="settings"></param>
		/// <returns></returns>
		public static Dictionary<string, string> ParseCustomLines(string settings)
		{
			// Keys compare case-insensitively, so "Name=a" and "name=b" count as the same key.
			Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			if (!string.IsNullOrEmpty(settings))
			{
				if (!string.IsNullOrEmpty(settings))
				{
					// Splitting on both CR and LF with RemoveEmptyEntries accepts "\r\n" and bare
					// "\n" line endings and skips blank lines.
					foreach (string updateLine in settings.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
					{
						// Only the first '=' separates key from value, so "a=b=c" yields key "a"
						// and value "b=c".
						string[] parts = updateLine.Split(new[] { '=' }, 2);
						// Lines without '=' are ignored.
						if (parts.Length == 2)
						{
							string name = parts[0].Trim();
							// When a key repeats, the first occurrence wins and later lines are
							// dropped.
							if (!result.ContainsKey(name))
							{
								result.Add(name, parts[1].Trim());
							}
						}
					}
				}
			}

			return result;
		}

		#region --- public value getters

		/// <summary>
		/// Converts the <paramref name="value"/> to a nullable <b>bool</b>.
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public static ValueSet<bool?> GetValueBool(ValueSet<object> value)
		{
			if (value.HasValue)
			{
				object untypedValue = value.Value;
				// A real bool passes through unchanged; anything else is tried as a number.
				if (untypedValue is bool)
				{
					return new ValueSet<bool?>((bool)untypedValue, value.SourceInfo);
				}

				try
				{
					// Any value convertible to int counts, e.g. "0" gives false and "2" gives
					// true; values that cannot be converted give no value rather than an
					// exception.
					int intValue = Convert.ToInt32(value.Value, CultureInfo.InvariantCulture);
					return new ValueSet<bool?>(intValue != 0, value.SourceInfo);
				}
				catch
				{
				}
			}

			return default(ValueSet<bool?>);
		}

		/// <summary>
		/// Converts the <paramref name="value"/> to a nullable <b>int</b>.
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public static ValueSet<int?> GetValueInt32(ValueSet<object> value)
		{
			if (value.HasValue)
			{
				try
				{
					// Strings, numbers and other convertible values are accepted; a failed or
					// overflowing conversion yields an unset result instead of throwing.
					int intValue = Convert.ToInt32(value.Value, CultureInfo.InvariantCulture);
					return new ValueSet<int?>(intValue, value.SourceInfo);
				}
				catch
				{
				}
			}

			return default(ValueSet<int?>);
		}

		/// <summary>
		/// Converts the <paramref name="value"/> to a string array.
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public static ValueSet<string[]> GetValueArray(ValueSet<object> value)
		{
			if (value.HasValue)
			{
				// Only a value that is already a string array is accepted; a delimited string is
				// not split here.
				string[] arrayValue = value.Value as string[];
				if (arrayValue != null)
				{
					return new ValueSet<string[]>(arrayValue, value.SourceInfo);
				}
			}

			return default(ValueSet<string[]>);
		}
		#endregion
	}
}

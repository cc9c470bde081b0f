/*
 * Names a setting by a plain name and an optional path, and converts implicitly from a string.
 * AllKeys yields the path first and then the name, so lookups try the more specific key first. It
 * skips empty entries, and it skips the name when the name equals the path. For example, name
 * "BaseUrl" with path "user/base" yields "user/base", then "BaseUrl".
 */
using System.Collections.Generic;
using System.Globalization;

namespace SelveNor.Settings
{
	public struct ValueKey
	{
		private string _settingName;
		private string _xPath;

		public static implicit operator ValueKey(string key)
		{
			return new ValueKey(key);
		}

		public ValueKey(string name)
			: this(name, (string)null)
		{
		}

		public ValueKey(string name, string xPath)
		{
			_settingName = name;
			_xPath = xPath;
		}

		public IEnumerable<string> AllKeys
		{
			get
			{
				if (!string.IsNullOrEmpty(_xPath))
				{
					yield return _xPath;
				}
				if (_settingName != _xPath && !string.IsNullOrWhiteSpace(_settingName))
				{
					yield return _settingName;
				}
			}
		}

		public string SettingName
		{
			get
			{
				return _settingName;
			}
			set
			{
				_settingName = value;
			}
		}

		public string XPath
		{
			get
			{
				return _xPath;
			}
			set
			{
				_xPath = value;
			}
		}

		public override string ToString()
		{
			if (!string.IsNullOrEmpty(XPath))
			{
				return string.Format(CultureInfo.CurrentCulture, "{0}; XPath: {1}", new object[2]
				{
					SettingName,
					XPath
				});
			}
			return SettingName;
		}
	}
}

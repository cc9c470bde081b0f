namespace SelveNor.Settings
{
	using System;

	/// <summary>
	/// An attribute describe a SelveNor client setting value that can be configured on the server.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property,
		AllowMultiple = false)]
	public class ServerConfigurableSettingAttribute : Attribute
	{
		private string _xPath;
		/// <summary>
		/// Defaults to true, so DefaultValue is applied on restore unless an attribute turns this
		/// off.
		/// </summary>
		private bool setDefaultValue = true;

		/// <summary>
		/// Initializes a new instance of the <see cref="ServerConfigurableSettingAttribute"/> class.
		/// </summary>
		public ServerConfigurableSettingAttribute()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ServerConfigurableSettingAttribute"/> class.
		/// </summary>
		/// <param name="xPath"></param>
		public ServerConfigurableSettingAttribute(string xPath)
		{
			_xPath = xPath;
		}

		/// <summary>
		/// Gets the name of the corresponding setting in the server configuration.
		/// </summary>
		public string XPath
		{
			get
			{
				return _xPath;
			}
		}

		/// <summary>
		/// Gets or sets the default value for the setting, used to restore the setting when it's no longer enforced.
		/// </summary>
		public object DefaultValue
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets a value indicating whether to use the nullable <see cref="ServerConfigurableSettingAttribute.DefaultValue" /> when the setting is no longer enforced.
		/// </summary>
		/// <value>
		///   <c>true</c> to set the default value when restoring; otherwise, <c>false</c>.
		/// </value>
		public bool SetDefaultValue
		{
			get { return this.setDefaultValue; }
			set { this.setDefaultValue = value; }
		}

		/// <summary>
		/// Gets or sets a name for an additional <b>bool</b> property that should be set to true when the server configuration enforce this setting.
		/// </summary>
		public string TrackIsEnforcedVarName
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets any legacy data relating to the server config setting which is needed
		/// when reading/writing the settings to/from an older object format (so we keep compatibility
		/// with old plugins).
		/// </summary>
		public string LegacyCompatibilityData
		{
			get;
			set;
		}

		/// <summary>
		/// Gets a value indicating whether the xPath does not resolve to a correct settings node,
		/// but instead all settings should be put inside a 'custom' setting node.
		/// </summary>
		public bool IsCustomSetting
		{
			get
			{
				// A path with no '/' (or no path at all) names an entry under the custom settings
				// node rather than a real node path, e.g. "Foo" is custom and "a/b" is not.
				return string.IsNullOrEmpty(this.XPath) || !this.XPath.Contains("/");
			}
		}
	}
}

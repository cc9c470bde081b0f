namespace SelveNor.Settings
{
	using System;

	/// <summary>
	/// An attribute class that specifies which settings in <see cref="SharedSettings"/> should be
	/// overridden by the ISelveNor server configuration.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property,
		AllowMultiple = false)]
	public sealed class ServerConfigurableStringArraySettingAttribute : ServerConfigurableSettingAttribute
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ServerConfigurableStringArraySettingAttribute"/> class.
		/// </summary>
		/// <param name="xPath"></param>
		public ServerConfigurableStringArraySettingAttribute(string xPath)
			: base(xPath)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ServerConfigurableStringArraySettingAttribute"/> class.
		/// </summary>
		public ServerConfigurableStringArraySettingAttribute()
		{
		}

		/// <summary>
		/// Gets or sets the characters to use to split the settings value.
		/// </summary>
		public string ValueSeparators { get; set; }
	}
}

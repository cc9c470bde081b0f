namespace SelveNor.Settings
{
	using System;

	/// <summary>
	/// An attribute class that specifies which settings in <see cref="SharedSettings"/> should be
	/// overridden by the ISelveNor server configuration.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property,
		AllowMultiple = false)]
	public sealed class ServerConfigurableNumericSettingAttribute : ServerConfigurableSettingAttribute
	{
		private double _factor;

		/// <summary>
		/// Initializes a new instance of the <see cref="ServerConfigurableNumericSettingAttribute"/> class.
		/// </summary>
		/// <param name="xPath"></param>
		public ServerConfigurableNumericSettingAttribute(string xPath)
			: base(xPath)
		{
		}

		/// <summary>
		/// Gets or sets the multiplication factor between the setting as read from/stored in the settings XML and the
		/// actual value configured on the server.
		/// </summary>
		/// <remarks>
		/// Defaults to 1.
		/// </remarks>
		public double Factor
		{
			get
			{
				// Zero, negative and unset values read back as 1, so scaling never multiplies by
				// zero or flips the sign.
				return !(_factor <= 0) ? _factor : 1;
			}

			set
			{
				_factor = value;
			}
		}
	}
}

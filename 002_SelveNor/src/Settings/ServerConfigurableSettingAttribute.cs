using System;

namespace SelveNor.Settings
{
    /// <summary>
    /// Marks a property as a setting that can be configured by the server.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class ServerConfigurableSettingAttribute : Attribute
    {
        private string _xPath;
        /// <summary>
        /// The default value is applied unless this is turned off.
        /// </summary>
        private bool setDefaultValue = true;

        /// <summary>
        /// Initialize a new instance of ServerConfigurableSettingAttribute 
        /// without setting any properties.
        /// </summary>
        public ServerConfigurableSettingAttribute()
        { }

        /// <summary>
        /// Initialize a new instance of ServerConfigurableSettingAttribute with
        /// the specified xPath path value.
        /// </summary>
        /// <param name="xPath">String containing an specific path to use when reading
        /// or writing the associated property.</param>
        public ServerConfigurableSettingAttribute(string xPath)
        {
            this._xPath = xPath;
        }

        /// <summary>
        /// Gets the xPath String value associated with this attribute.
        /// </summary>
        public string XPath
        {
            get { return _xPath; }
        }

        public object DefaultValue { get; set; }

        public bool SetDefaultValue
        {
            get { return setDefaultValue; }
            set { setDefaultValue = value; }
        }

        public string TrackIsEnforcedVarName { get; set; }

        public string LegacyCompatibilityData { get; set; }

        /// <summary>
        /// A setting is custom when it has no XPath, or an XPath without '/'. For example, "Name"
        /// is custom while "a/b" is not.
        /// </summary>
        public bool IsCustomSetting
        {
            get
            {
                return (String.IsNullOrEmpty(XPath) || XPath.Contains("/") == false);
            }
        }
    }
}

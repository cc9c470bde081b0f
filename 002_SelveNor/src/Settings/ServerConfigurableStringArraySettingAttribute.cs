/*
 * Server-configurable setting attribute for string-array properties, constructible with or without
 * an XPath, that adds a ValueSeparators string.
 */
using System;

namespace SelveNor.Settings
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class ServerConfigurableStringArraySettingAttribute : ServerConfigurableSettingAttribute
    {
        public ServerConfigurableStringArraySettingAttribute(string xPath)
            : base(xPath)
        {
        }

        public ServerConfigurableStringArraySettingAttribute()
            : base()
        {
        }

        /// <summary>
        /// Stored exactly as given; no splitting happens in this class.
        /// </summary>
        public string ValueSeparators
        {
            get;
            set;
        }
    }
}

/*
 * Server-configurable setting attribute for numeric properties that adds a Factor defaulting to 1.
 */
using System;

namespace SelveNor.Settings
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class ServerConfigurableNumericSettingAttribute : ServerConfigurableSettingAttribute
    {
        double _factor;

        public ServerConfigurableNumericSettingAttribute(string xPath)
            : base(xPath)
        {
        }

        public double Factor
        {
            // A zero or negative factor, including the unset default, reads back as 1.
            get { return _factor <= 0 ? 1 : _factor; }
            set { _factor = value; }
        }
    }
}

/*
 * Carries one extender action: the provider that must accept the target, the setter that receives
 * the target and the value, and the property-name key.
 */
using System.ComponentModel;

namespace SelveNor.Localization
{
    public struct LocalizationExtenderData
    {
        public IExtenderProvider Provider { get; set; }
        public System.Action<object, object> SetValue { get; set; }
        public string Key { get; set; }
    }
}

/*
 * Holds a settings value provider and updates a target object from policies.
 */
namespace SelveNor.Settings
{
    public interface IPolicyWorker
    {
        ISharedSettingsValueProvider Settings { get; set; }
        void UpdateSettingsFromPolicies(object targetValue);
    }
}

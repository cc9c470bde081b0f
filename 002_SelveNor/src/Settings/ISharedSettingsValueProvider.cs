/*
 * Looks up a setting by key as a ValueSet of object, nullable bool, nullable int or string array.
 */
namespace SelveNor.Settings
{
    public interface ISharedSettingsValueProvider
    {
        ValueSet<object> GetValue(ValueKey key);
        ValueSet<bool?> GetValueBool(ValueKey key);
        ValueSet<int?> GetValueInt32(ValueKey key);
        ValueSet<string[]> GetValueArray(ValueKey key);
    } 
}

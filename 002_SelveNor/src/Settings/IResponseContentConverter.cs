/*
 * Supplies an ISharedSettingsValueProvider for reading shared settings values.
 */
namespace SelveNor.Settings
{
    public interface IResponseContentConverter
    {
        ISharedSettingsValueProvider GetSettingsProvider();
    }
}

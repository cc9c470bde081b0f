/*
 * Applies an update to a given shared settings object.
 */
namespace SelveNor.Settings
{
    public interface ISettingsProviderWorker
    {
        void Update(SharedSettings settings);
    }
}

/*
 * Implemented by containers whose cached state can be dropped through ResetCache.
 */
namespace SelveNor.ItemContainers
{
    interface ICachedContainer
    {
        void ResetCache();
    }
}

/*
 * Maps a COM window object to an IWindowInfo for sub window lookups.
 */
namespace SelveNor
{
    interface IWindowInfoService
    {
        IWindowInfo GetWindowInfo(object comWindow);
    }
}

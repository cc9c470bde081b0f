/*
 * Lets callers ask the ribbon to refresh its controls through InvalidateRibbon.
 */
namespace SelveNor.OfficeRibbon
{
    interface IRibbonRefreshController
    {
        void InvalidateRibbon();
    }
}

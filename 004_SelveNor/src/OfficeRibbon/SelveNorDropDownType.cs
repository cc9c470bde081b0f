/*
 * Ribbon drop-down kinds: download or expiry selector, Unknown as zero.
 */
namespace SelveNor.OfficeRibbon
{
    enum SelveNorDropDownType
    {
        Unknown = 0,
        DownloadSelector = 1,
        ExpirySelector = 2
    }
}

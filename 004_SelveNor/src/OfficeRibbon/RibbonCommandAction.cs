/*
 * Ribbon command actions with fixed numbers from one to nine; Unknown is zero.
 */
namespace SelveNor.OfficeRibbon
{
    enum RibbonCommandAction
    {
        Unknown = 0,
        AttachFile = 1,
        AttachFolder = 2,
        InsertFileRequest = 3,
        PrivateMessage = 4,
        Resend = 5,
        AttachAll = 6,
        ShowSetup = 7,
        CustomDownloads = 8,
        CustomExpiry = 9
    }
}

/*
 * Dialog to show once an upload finishes; zero means none.
 */
namespace SelveNor.Wcf
{
    public enum DialogAfterUpload
    {
        NoDialog = 0,
        SendEmail = 1,
        CreateFileLink = 2
    }
}

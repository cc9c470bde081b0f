/*
 * Which preference a customize request concerns; zero is Undefined.
 */
namespace SelveNor.Wcf
{
    public enum CustomizePreferencesSource
    {
        Undefined = 0,
        DownloadCount = 1,
        ExpirationDate = 2
    }
}

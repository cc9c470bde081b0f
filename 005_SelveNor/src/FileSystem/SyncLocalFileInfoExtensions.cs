/*
 * Returns the last synced remote file info, or the current remote state when null.
 */
namespace SelveNor.FileSystem
{
    public static class SyncLocalFileInfoExtensions
    {
        public static RemoteFileInfo EnsureLastSyncFileInfo(this ISyncLocalFileInfo info)
        {
            return info.LastSyncFileInfo ?? info.RemoteState;
        }
    }
}

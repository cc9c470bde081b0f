using System.Threading.Tasks;

namespace SelveNor.FileSystem
{
    /// <summary>
    /// Synchronization related interface for working with remote service
    /// </summary>
    public interface ITrackRemoteDiskChanges
    {
        /// <summary>
        /// Simple remote file api entity
        /// </summary>
        IRemoteDiskAPI RemoteDiskAPI
        {
            get;
        }

        /// <summary>
        /// Receive changes in remote SelveNor system
        /// </summary>
        /// <param name="anchor"></param>
        /// <returns></returns>
        Task<RemoteFileChangesInfo> GetChangesSinceAsync(string anchor);

        /// <summary>
        /// Get parent folders for specified folder
        /// </summary>
        /// <param name="folderId"></param>
        /// <returns></returns>
        Task<RemoteFolderInfo[]> GetParentFolderChainAsync(string folderId);

        /// <summary>
        /// Download file from remote storage asynchronous
        /// </summary>
        /// <param name="fileInfo"></param>
        /// <returns></returns>
        Task<IRemoteFileHandler> StartDownloadAsync(RemoteFileInfo fileInfo);


        /// <summary>
        /// Upload file to remote storage asynchronous
        /// </summary>
        /// <param name="fileInfo"></param>
        /// <returns></returns>
        Task<IRemoteFileHandler> StartUploadAsync(RemoteFileInfo fileInfo);

        /// <summary>
        /// Find local copy either by ID in remote FolderPath or finding local copy by file name
        /// </summary>
        /// <param name="remoteInfo"></param>
        /// <returns></returns>
        Task<RemoteFileInfo> FindLocalCopyAsync(RemoteFileInfo remoteInfo);
    }
}

using System.Threading.Tasks;

namespace SelveNor.FileSystem
{
    /// <summary>
    /// Simple remote disk API
    /// </summary>
    public interface IRemoteDiskAPI
    {
        /// <summary>
        /// Gets the remote root folder info asynchronous.
        /// </summary>
        /// <returns></returns>
        Task<RemoteFolderInfo> GetRootFolderInfoAsync();

        /// <summary>
        /// Renames the folder asynchronous.
        /// </summary>
        /// <param name="folderId">The folder identifier.</param>
        /// <param name="newName">The new name.</param>
        /// <returns></returns>
        Task RenameFolderAsync(string folderId, string newName);

        /// <summary>
        /// Renames the file asynchronous.
        /// </summary>
        /// <param name="folderId">The folder identifier.</param>
        /// <param name="fileId">The file identifier.</param>
        /// <param name="newName">The new name.</param>
        /// <returns></returns>
        Task RenameFileAsync(string folderId, string fileId, string newName);

        /// <summary>
        /// Creates the folder asynchronous.
        /// </summary>
        /// <param name="parentFolderID">The parent folder identifier.</param>
        /// <param name="folderName">Name of the folder.</param>
        /// <returns></returns>
        Task<RemoteFolderInfo> CreateFolderAsync(string parentFolderID, string folderName);

        /// <summary>
        /// Gets the remote folder information
        /// </summary>
        /// <param name="folderId">The folder id</param>
        /// <returns>The remote folder information</returns>
        Task<RemoteFolderInfo> GetFolderInfoAsync(string folderId);

        /// <summary>
        /// Deletes the file
        /// </summary>
        /// <param name="folderId">The folder id</param>
        /// <param name="fileId">The file id</param>
        /// <param name="unrecoverable">Whether the file is deleted in a recoverable way</param>
        /// <returns>The result of the operation</returns>
        Task DeleteFileAsync(string folderId, string fileId, bool unrecoverable);

        /// <summary>
        /// Deletes the folder
        /// </summary>
        /// <param name="folderId">The folder id</param>
        /// <param name="unrecoverable">Whether the folder is deleted in a recoverable way</param>
        /// <returns>The result of the operation</returns>
        Task DeleteFolderAsync(string folderId, bool unrecoverable);

        /// <summary>
        /// Moves the file
        /// </summary>
        /// <param name="folderId">The folder id</param>
        /// <param name="fileId">The file id</param>
        /// <param name="newFolderId">The new folder id</param>
        /// <returns>The result of the operation</returns>
        Task MoveFileAsync(string folderId, string fileId, string newFolderId);

        /// <summary>
        /// Moves the folder
        /// </summary>
        /// <param name="folderId">The folder id</param>
        /// <param name="newFolderId">The new folder id</param>
        /// <returns>The result of the operation</returns>
        Task MoveFolderAsync(string folderId, string newFolderId);

        /// <summary>
        /// Gets the file information result model
        /// </summary>
        /// <param name="folderId">The folder id</param>
        /// <param name="fileId">The file id</param>
        /// <returns>the file info result model</returns>
        Task<RemoteFileInfo> GetFileInfoAsync(string folderId, string fileId);

        /// <summary>
        /// Gets the remote disk log entries
        /// </summary>
        /// <param name="lastID">The last log entry id synced</param>
        /// <returns>The entries</returns>
        Task<RemoteDiskLogEntry[]> GetRemoteDiskLogEntriesAsync(string lastID);

        /// <summary>
        /// Sets the API connection config
        /// </summary>
        /// <param name="connectionInfo">The connection data</param>
        void SetConnectionConfig(RemoteDiskConnectionInfo connectionInfo);

        /// <summary>
        /// Gets the connection hash info
        /// </summary>
        string ConnectionHashInfo
        {
            // A hash describing the current connection settings.
            get;
        }
    }
}

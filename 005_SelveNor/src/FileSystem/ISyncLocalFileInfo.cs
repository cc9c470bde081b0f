using System.Threading.Tasks;

namespace SelveNor.FileSystem
{
    /// <summary>
    /// Abstraction for working with local files.
    /// </summary>
    /// <remarks>
    /// The manual object pages are considered volatile.
    /// Do not cache objects, but requery for each operation.
    /// </remarks>
    public interface ISyncLocalFileInfo : ISyncLocalObject
    {
        /// <summary>
        /// Gets file info object
        /// </summary>
        LocalFileInfo FileInfo
        {
            // A snapshot of the file; call Refresh after the file changes on disk.
            get;
        }

        /// <summary>
        /// Remote state of file stored in manifest. Some properties can be null.
        /// </summary>
        RemoteFileInfo RemoteState
        {
            // The remote state from the manifest; some properties may be null.
            get;
        }

        /// <summary>
        /// Last synced remote state.
        /// Result of <see cref="IFolderSynchronizer.SaveState(LocalFileInfo,RemoteFileInfo)"/>.
        /// </summary>
        RemoteFileInfo LastSyncFileInfo
        {
            // Compare with RemoteState to see what changed since the last sync.
            get;
        }

        /// <summary>
        /// Delete file on local filesystem.
        /// After successful operation own IsDeleted == true
        /// </summary>
        void Delete();

        /// <summary>
        /// Refresh file size and time properties on filesystem
        /// </summary>
        void Refresh();

        /// <summary>
        /// Compare local copy data with input data
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        Task<bool> DetectDifferentContent(RemoteFileInfo info);
    }
}

namespace SelveNor.FileSystem
{
    /// <summary>
    /// Abstraction for working with local folders
    /// </summary>
    /// <remarks>
    /// The manual object pages are considered volatile.
    /// Do not cache objects, but requery for each operation.
    /// </remarks>
    public interface ISyncLocalFolderInfo : ISyncLocalObject
    {
        /// <summary>
        /// Synchronized state of remote folder.
        /// Contains equal local and remote folder id.
        /// </summary>
        RemoteFolderInfo RemoteFolder
        {
            get;
            // Settable so a folder can be given its remote folder when it is first mapped.
            set;
        }

        /// <summary>
        /// Try search <see cref="RemoteFolder"/> own or
        /// return parent <see cref="RemoteFolder"/> own with listed ManifestFolders
        /// </summary>
        /// <returns></returns>
        RemoteFolderInfo RemoteFolderWithFiles();

        /// <summary>
        /// Exists on filesystem
        /// </summary>
        bool Exists
        {
            get;
        }

        /// <summary>
        /// Create folder on local filesystem
        /// </summary>
        void Create();

        /// <summary>
        /// Refresh on filesystem
        /// </summary>
        void Refresh();

        /// <summary>
        /// Gets folder name on filesystem
        /// </summary>
        string Name
        {
            get;
        }

        /// <summary>
        /// Change folder relatively to current parent folder
        /// without move
        /// </summary>
        /// <param name="newName"></param>
        IFolderMoveExecutor Rename(string newName);

        /// <summary>
        /// 'Move' folder locally
        /// </summary>
        /// <param name="newParent"></param>
        IFolderMoveExecutor Move(ISyncLocalFolderInfo newParent);
        
        /// <summary>
        /// Delete folder from filesystem
        /// if folder not empty - do nothing
        /// </summary>
        /// <returns>true if deletion was successful</returns>
        bool DeleteIfEmpty();
        /// <summary>
        /// One enumeration per enumerator; unmarked items are treated as deletable after sync.
        /// </summary>
        IFileEnumerator CreateFileEnumerator();
    }
}

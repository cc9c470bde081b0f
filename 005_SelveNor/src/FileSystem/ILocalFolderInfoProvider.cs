namespace SelveNor.FileSystem
{
    /// <summary>
    /// Allow implement provider object, that manage local files
    /// </summary>
    public interface ILocalFolderInfoProvider
    {
        /// <summary>
        /// Determines whether the content of the file has been changed or not.
        /// </summary>
        /// <param name="localFile">Local file information</param>
        /// <returns>True, if the content of the file has been changed</returns>
        bool? FileHasChanged(ISyncLocalFileInfo localFile);

        /// <summary>
        /// Gets file 'moniker' information
        /// Provides additional information about file for identification and logging
        /// </summary>
        /// <param name="localFile"></param>
        /// <returns></returns>
        RemoteMoniker GetFileInfo(ISyncLocalFileInfo localFile);

        /// <summary>
        /// Gets folder'moniker' information
        /// Indentifies and returns the folder information
        /// </summary>
        /// <param name="localFolder"></param>
        /// <returns></returns>
        RemoteMoniker GetFolderInfo(ISyncLocalFolderInfo localFolder);
        
        /// <summary>
        /// Gets the remote folder information
        /// </summary>
        /// <param name="localObject"></param>
        /// <returns></returns>
        IRemoteFolderInfoContainer GetRemoteFolderInfo(ISyncLocalObject localObject);


        /// <summary>
        /// Saves the remote folder information to the local system
        /// </summary>
        /// <param name="infoContainer">The remote folder information</param>
        void Save(IRemoteFolderInfoContainer infoContainer);

        /// <summary>
        /// Create folder synchronizer object from local folder info
        /// </summary>
        /// <param name="localFolder"></param>
        /// <returns></returns>
        IFolderSynchronizer CreateFolderSynchronizer(ISyncLocalFolderInfo localFolder);

        /// <summary>
        /// Create a folder synchronizer for the selected folder
        /// </summary>
        /// <param name="localFolder">Local synchronized folder</param>
        /// <param name="folderInfo">Remote folder contents</param>
        /// <returns></returns>
        IFolderSynchronizer CreateFolderSynchronizer(ISyncLocalFolderInfo localFolder, RemoteFolderInfo folderInfo);

        /// <summary>
        /// Create UpdateFileWorker object for syncLocalFile
        /// </summary>
        /// <param name="syncLocalFile"></param>
        /// <returns></returns>
        IUpdateFileWorker CreateUpdateFileWorker(ISyncLocalFileInfo syncLocalFile);

        /// <summary>
        /// Create file writer object, that downloading file from remote host
        /// </summary>
        /// <param name="syncLocalFile"></param>
        /// <returns></returns>
        IFileWriter CreateFileWriter(ISyncLocalFileInfo syncLocalFile);

        /// <summary>
        /// ServerFileName and ServerFilePath equals dirname
        /// </summary>
        string ServerFolderName(ISyncLocalFolderInfo folderInfo);

        /// <summary>
        /// Rename file locally and on disk
        /// </summary>
        /// <param name="localFile"></param>
        /// <param name="newName"></param>
        /// <returns></returns>
        bool Rename(ISyncLocalFileInfo localFile, string newName);

        /// <summary>
        /// Move file locally and on disk
        /// </summary>
        /// <param name="localFile"></param>
        /// <param name="newFolder"></param>
        /// <returns></returns>
        bool Move(ISyncLocalFileInfo localFile, ISyncLocalFolderInfo newFolder);

        /// <summary>
        /// Read remote folder info for localFolder from secured storage
        /// </summary>
        /// <param name="localFolder"></param>
        /// <returns></returns>
        RemoteFolderInfo ReadRemoteFolderInfo(ISyncLocalFolderInfo localFolder);
    }
}

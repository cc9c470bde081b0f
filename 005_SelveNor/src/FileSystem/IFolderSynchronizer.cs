using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SelveNor.FileSystem
{
    /// <summary>
    /// Allows interaction with local files per folder basis
    /// </summary>
    public interface IFolderSynchronizer
    {
        /// <summary>
        /// Returns all previously mapped files
        /// </summary>
        /// <returns></returns>
        IEnumerable<ISyncLocalFileInfo> GetMappedLocalFiles();

        /// <summary>
        /// Find local files(one or more!) by remote id
        /// </summary>
        /// <param name="remoteID"></param>
        /// <returns></returns>
        Task<ISyncLocalFileInfo[]> FindMappedLocalFilesByIDAsync(string remoteID);

        /// <summary>
        /// Find previously mapped local folders
        /// </summary>
        /// <param name="scanNewFolders">Define which new folders to accept and map. Folders, which exists in local folder and do not previously scanned</param>
        /// <returns></returns>
        IEnumerable<ISyncLocalFolderInfo> GetMappedLocalFolders(Func<RemoteFolderInfo, bool> scanNewFolders);

        /// <summary>
        /// Scan for new files in local folder
        /// </summary>
        /// <param name="createNewLocalFiles">Create new local files for files that currently don't have a mapped local file</param>
        Task ResolveLocalFilesAsync(bool createNewLocalFiles);

        /// <summary>
        /// Find unique new name for file. Use method only for indentify incoming files.
        /// </summary>
        /// <param name="fileInfo"></param>
        /// <returns></returns>
        ISyncLocalFileInfo FindUniqueName(ISyncLocalFileInfo fileInfo);

        /// <summary>
        /// Need ResolveLocalFilesAsync() call?
        /// </summary>
        bool NeedResolveLocalFiles
        {
            // Indicates that ResolveLocalFilesAsync should be run before relying on the mapped
            // files.
            get;
        }

        /// <summary>
        /// Create state for saving purpose
        /// </summary>
        void BeforeDownloadingFile(LocalFileInfo localFileInfo);

        /// <summary>
        /// Save state of synchronized file
        /// </summary>
        void SaveState(LocalFileInfo localFileInfo, RemoteFileInfo remoteFileInfo);

        /// <summary>
        /// Save state of synchronized folder
        /// </summary>
        void UpdateState(RemoteFolderInfo folderInfo);

        /// <summary>
        /// Save all pending changes
        /// </summary>
        void SaveState();

        /// <summary>
        /// New file test
        /// </summary>
        /// <param name="fileInfo"></param>
        /// <returns></returns>
        bool IsNewFile(LocalFileInfo fileInfo);
    }
}

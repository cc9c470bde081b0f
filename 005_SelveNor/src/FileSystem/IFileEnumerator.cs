using System.Collections.Generic;

namespace SelveNor.FileSystem
{
    /// <summary>
    /// File enumerator, allow enumerate files and subfolders.
    /// </summary>
    /// <remarks>Only one enumeration can be possible</remarks>
    public interface IFileEnumerator
    {
        /// <summary>
        /// Mark file as existed on local disk - do not need to delete that file after sync
        /// </summary>
        /// <param name="file"></param>
        void MarkVisited(ISyncLocalFileInfo file);

        /// <summary>
        /// Mark folder as existed on local disk - do not need to delete that folder after sync
        /// </summary>
        /// <param name="folder"></param>
        void MarkVisited(ISyncLocalFolderInfo folder);

        /// <summary>
        /// Enumerate files
        /// </summary>
        /// <returns></returns>
        IEnumerable<ISyncLocalFileInfo> EnumerateFiles();

        /// <summary>
        /// Enumerate folders
        /// </summary>
        /// <returns></returns>
        IEnumerable<ISyncLocalFolderInfo> EnumerateFolders();

        /// <summary>
        /// Open subfolder by name(case sensitive)
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        ISyncLocalFolderInfo OpenSubfolder(string name);
    }
}

using System;

namespace SelveNor.FileSystem
{
    /// <summary>
    /// Interface for working with local file system
    /// </summary>
    public interface ILocalFileSystem
    {
        /// <summary>
        /// Open folder by folder path
        /// </summary>
        /// <param name="folderPath"></param>
        /// <returns></returns>
        ISyncLocalFolderInfo OpenFolder(string folderPath);

        /// <summary>
        /// Gets object, containing methods for comparing file and folder names
        /// </summary>
        StringComparer LocalFileNameComparer
        {
            // The comparer to use for file and folder names on this file system.
            get;
        }
    }
}

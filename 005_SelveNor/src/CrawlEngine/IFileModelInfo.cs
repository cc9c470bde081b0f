using System;

namespace SelveNor.CrawlEngine
{
    /// <summary>
    /// An interface for entities representing a file in the crawled file system
    /// </summary>
    public interface IFileModelInfo
    {
        /// <summary>
        /// Gets name of the relative file
        /// </summary>
        string FileName
        {
            // Relative to Folder, not a full path.
            get;
        }

        /// <summary>
        /// Gets the parent folder
        /// </summary>
        IFolderModelInfo Folder
        {
            get;
        }

        /// <summary>
        /// Gets the last modification time
        /// </summary>
        DateTime LastModificationTimeUtc
        {
            get;
        }

        /// <summary>
        /// Gets the creation time
        /// </summary>
        DateTime CreationTimeUtc
        {
            get;
        }

        /// <summary>
        /// Gets the file size
        /// </summary>
        long FileSize
        {
            get;
        }
    }
}

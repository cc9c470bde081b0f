using System;

namespace SelveNor.CrawlEngine
{
    /// <summary>
    /// </summary>
    public class CrawlDriverReportResults
    {
        /// <summary>
        /// </summary>
        public CrawlFolderResultModel[] Folders
        {
            // May be null; the driver then skips folder processing.
            get;
            set;
        }

        /// <summary>
        /// </summary>
        public FileResultModel[] Files
        {
            // May be null; the driver then skips file processing.
            get;
            set;
        }

        /// <summary>
        /// </summary>
        public TimeSpan Duration
        {
            get;
            set;
        }
    }

    /// <summary>
    /// </summary>
    public struct FileResultModel
    {
        /// <summary>
        /// </summary>
        public FileModelMonikerInfo File
        {
            get;
            set;
        }

        /// <summary>
        /// </summary>
        public bool FileExists
        {
            get;
            set;
        }
    }

    /// <summary>
    /// </summary>
    public class CrawlFolderResultModel
    {
        /// <summary>
        /// </summary>
        public string RequestId
        {
            get;
            set;
        }

        /// <summary>
        /// </summary>
        public FolderMoniker Folder
        {
            get;
            set;
        }

        /// <summary>
        /// </summary>
        public FolderMoniker[] Subfolders
        {
            get;
            set;
        }

        /// <summary>
        /// </summary>
        public bool SubfoldersPartial
        {
            // When true, Subfolders is ignored and the previously known subfolder list is kept.
            get;
            set;
        }

        /// <summary>
        /// </summary>
        public FileModelMonikerInfo[] FoundFiles
        {
            get;
            set;
        }

        /// <summary>
        /// </summary>
        public bool FoundFilesPartial
        {
            // When false and FoundFiles is non-null, the driver treats the folder as finished and
            // advances to the next folder.
            get;
            set;
        }

        /// <summary>
        /// </summary>
        public string SearchAnchor
        {
            // Stored as the volume's anchor and sent back with the next request for that volume.
            get;
            set;
        }
    }

    /// <summary>
    /// The data necessary to perform a crawl service instruction
    /// </summary>
    public class CrawlRequestModel
    {
        /// <summary>
        /// Gets or sets the set of folders to crawl or re-scan
        /// </summary>
        public CrawlFolderRequestModel[] CrawlFolders
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the search files paths
        /// </summary>
        public FileContentRequestModel[] Files
        {
            get;
            set;
        }
    }

    /// <summary>
    /// </summary>
    public class FileContentRequestModel
    {
        /// <summary>
        /// Gets or sets the file search folder
        /// </summary>
        public FolderMoniker Folder
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the relative path to the files
        /// </summary>
        public string[] FilePaths
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Defines a request for checking a folder
    /// </summary>
    /// <remarks>
    /// It is the responsibility of the CrawlServerService to set a fixed maximum timeout value if the RecommendedTimeout is greater than
    /// the system provides or if RecommendedTimeout is not set
    /// </remarks>
    public class CrawlFolderRequestModel
    {
        /// <summary>
        /// Gets or sets the request Id
        /// </summary>
        public string RequestId
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the folder to be examined
        /// </summary>
        public FolderMoniker Folder
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether to rescan the folder for files
        /// </summary>
        public bool RescanFiles
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether to rescan the folder for subfolders
        /// </summary>
        public bool RescanFolders
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the filemasks to search for. Leave null to return all files.
        /// </summary>
        public string[] ExamineFileMasks
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the search anchor if the search is to continue from last known position. Set to null to start from the beginning
        /// </summary>
        public string SearchAnchor
        {
            // The depth-first driver always passes back the anchor last reported for the volume.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the time the crawl server expects to complete the search
        /// </summary>
        public TimeSpan RecommendedTimeout
        {
            get;
            set;
        }
    }
}

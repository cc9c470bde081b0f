/*
 * Holds a crawled file's name, size and UTC timestamps together with a value copy of its parent
 * folder's path and volume id. One constructor takes a folder and a name and leaves size and times
 * at their defaults, while the other copies all of them from any IFileModelInfo.
 */
using System;

namespace SelveNor.CrawlEngine
{
    /// <summary>
    /// </summary>
    public class FileModelMonikerInfo : IFileModelInfo
    {
        /// <summary>
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="fileName"></param>
        public FileModelMonikerInfo(IFolderModelInfo folder, string fileName)
        {
            FileName = fileName;
            // A null folder gives a moniker with an empty path and volume id rather than a null.
            FolderMoniker = new FolderMoniker(folder);
        }

        /// <summary>
        /// Lets the chained constructor reject a null source with ArgumentNullException before any
        /// of its members are read.
        /// </summary>
        private static IFileModelInfo Verify(IFileModelInfo source)
        {
            if (source == null) throw new ArgumentNullException("source");
            return source;
        }

        /// <summary>
        /// </summary>
        /// <param name="source"></param>
        public FileModelMonikerInfo(IFileModelInfo source):
            this(Verify(source).Folder, Verify(source).FileName)
        {
            // Only this constructor copies size and times; the folder-and-name constructor leaves
            // them at zero and DateTime.MinValue.
            CreationTimeUtc = source.CreationTimeUtc;
            FileSize = source.FileSize;
            LastModificationTimeUtc = source.LastModificationTimeUtc;
        }

        /// <summary>
        /// </summary>
        public DateTime CreationTimeUtc
        {
            get;
            set;
        }

        /// <summary>
        /// </summary>
        public string FileName
        {
            get;
            set;
        }

        /// <summary>
        /// </summary>
        public long FileSize
        {
            get;
            set;
        }

        /// <summary>
        /// </summary>
        public FolderMoniker FolderMoniker
        {
            get;
            set;
        }

        /// <summary>
        /// </summary>
        public IFolderModelInfo Folder
        {
            get
            {
                // Boxes a copy of the struct, so the caller gets a snapshot of the path and volume
                // id, not a reference to this property.
                return FolderMoniker;
            }
        }

        /// <summary>
        /// </summary>
        public DateTime LastModificationTimeUtc
        {
            get;
            set;
        }
    }
}

/*
 * Stores a folder's full path and volume id as a mutable value type that can be built from any
 * IFolderModelInfo.
 */
using System;

namespace SelveNor.CrawlEngine
{
    /// <summary>
    /// Implements a folder moniker
    /// </summary>
    public struct FolderMoniker : IFolderModelInfo
    {
        private string fullPath;

        private string volumeId;

        /// <summary>
        /// Create a new FolderMoniker
        /// </summary>
        /// <param name="source">The source IFolderModelInfo</param>
        public FolderMoniker(IFolderModelInfo source)
        {
            // A null source yields empty strings, whereas default(FolderMoniker) or an object
            // initializer starts with both fields null.
            if (source == null)
            {
                fullPath = String.Empty;
                volumeId = String.Empty;
            }
            else
            {
                fullPath = source.FullPath;
                volumeId = source.VolumeId;
            }
        }

        /// <inheritdoc />
        public string FullPath
        {
            get
            {
                return fullPath;
            }

            set
            {
                fullPath = value;
            }
        }

        /// <inheritdoc />
        public string VolumeId
        {
            get
            {
                return volumeId;
            }

            set
            {
                volumeId = value;
            }
        }
    }
}

/*
 * Holds one volume's depth-first crawl position: the current folder node, the anchor from the last
 * report, and when the walk last finished.
 */
namespace SelveNor.CrawlEngine
{
    /// <summary>
    /// The state for a SimpleDepthFirst crawler
    /// </summary>
    internal class SimpleDepthFirstCrawlerState
    {
        /// <summary>
        /// Null when the volume has not started or has finished; ContinueSearch then restarts it at
        /// the root.
        /// </summary>
        private SimpleDepthFirstCrawlerFolderState currentSearchFolder;

        /// <summary>
        /// </summary>
        public SimpleDepthFirstCrawlerFolderState CurrentSearchFolder
        {
            get
            {
                return currentSearchFolder;
            }

            set
            {
                currentSearchFolder = value;
            }
        }

        /// <summary>
        /// </summary>
        public System.DateTime LastSearchCompletedUtc
        {
            // Stays at DateTime.MinValue until a walk on this volume finishes.
            get;
            set;
        }

        /// <summary>
        /// </summary>
        public string VolumeId
        {
            get;
            set;
        }

        /// <summary>
        /// </summary>
        public string SearchAnchor
        {
            get;
            set;
        }
    }
}

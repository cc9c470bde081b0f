/*
 * Minimal folder identity: a full path plus a volume id, which the crawl state uses as its
 * per-volume key.
 */
namespace SelveNor.CrawlEngine
{
    /// <summary>
    /// </summary>
    public interface IFolderModelInfo
    {
        /// <summary>
        /// </summary>
        string FullPath
        {
            get;
        }

        /// <summary>
        /// </summary>
        string VolumeId
        {
            get;
        }
    }
}

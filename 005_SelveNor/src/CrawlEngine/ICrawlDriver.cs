namespace SelveNor.CrawlEngine
{
    /// <summary>
    /// An interface for an entity that can drive a crawler search
    /// </summary>
    public interface ICrawlDriver
    {
        /// <summary>
        /// </summary>
        /// <param name="availableVolumes"></param>
        void SetAvailableVolumes(FolderMoniker[] availableVolumes);

        /// <summary>
        /// Continue a search
        /// </summary>
        /// <returns>The result of the operation</returns>
        CrawlRequestModel ContinueSearch();

        /// <summary>
        /// </summary>
        /// <param name="results"></param>
        void ReportSearchResults(CrawlDriverReportResults results);

        /// <summary>
        /// Gets an object that can be used to store and restore the state of the crawl process
        /// </summary>
        ICrawlStateHandler StateHandler
        {
            // The driver returns the same handler instance every time, so state saved or restored
            // through it is the driver's live state.
            get;
        }
    }
}

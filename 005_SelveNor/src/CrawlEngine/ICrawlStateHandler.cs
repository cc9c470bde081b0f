namespace SelveNor.CrawlEngine
{
    /// <summary>
    /// An interface for saving and restoring crawl state
    /// </summary>
    public interface ICrawlStateHandler
    {
        /// <summary>
        /// Serialize the state of the crawler
        /// </summary>
        /// <returns>A string containing the serialized state</returns>
        string Serialize();

        /// <summary>
        /// Deserialize the state of the crawl operation
        /// </summary>
        /// <param name="state">The serialized state</param>
        void Deserialize(string state);

        /// <summary>
        /// Indicates whether the crawl operation has completed
        /// </summary>
        /// <returns>Whether indicating if the crawl is complete</returns>
        bool HasCompleted();
    }
}

using System.Threading.Tasks;

namespace SelveNor.Services
{
    /// <summary>
    /// Defines encapsulation of methods that supports content download from external resources
    /// </summary>
    public interface IFileContentDownloader
    {
        /// <summary>
        /// Gets or sets a value that allows file system services to read content.
        /// </summary>
        bool AllowLocalFileSystem { get; set; }

        /// <summary>
        /// Gets or sets a value that allows internet services to read content.
        /// </summary>
        bool AllowInternetAddresses { get; set; }

        /// <summary>
        /// Open provided address as stream and parse as array of strings
        /// </summary>
        /// <param name="address">Content provider URI address.</param>
        /// <returns>Array of strings or null if content can not be handled or serviceURI is indeed identified.</returns>
        Task<string[]> DownloadStringContentAsync(string address);
    }
}

/*
 * Contract for async downloads of a URI to a local file, optionally partial, or to a string.
 */
using System;
using System.Threading.Tasks;

namespace SelveNor.Services
{
    public interface IFileDownloader
    {
        Task DownloadFileAsync(Uri uri, string localFilePath, bool usePartial);

        Task<string> DownloadStringContentAsync(Uri uri);
    }
}

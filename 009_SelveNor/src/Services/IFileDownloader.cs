/*
 * Async downloads from a URI, either into a local file (optionally partial) or into a string.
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

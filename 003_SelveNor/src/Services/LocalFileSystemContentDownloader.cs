/*
 * Turns an address into lines of text: absolute non-file URIs are fetched through the injected
 * IFileDownloader and split on CR and LF, while file URIs and strings that are not absolute URIs
 * are read from disk. Remote fetching is on by default and local reading is off until
 * AllowLocalFileSystem is set. A disabled source or a missing file yields null.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace SelveNor.Services
{
    public class LocalFileSystemContentDownloader : IFileContentDownloader
    {
        private readonly IFileDownloader fileDownloader;

        public bool AllowLocalFileSystem { get; set; }

        public bool AllowInternetAddresses
        {
            get
            {
                return this.allowInternetAddress;
            }

            set
            {
                this.allowInternetAddress = value;
            }
        }

        /// <summary>
        /// Defaults to true, unlike AllowLocalFileSystem, which starts false.
        /// </summary>
        private bool allowInternetAddress = true;
        
        public LocalFileSystemContentDownloader(IFileDownloader downloader)
        {
            this.fileDownloader = downloader;
        }

        public async Task<string[]> DownloadStringContentAsync(string address)
        {
            Uri uri;
            bool tryInternet;

            string[] providerData = null;

            if (Uri.TryCreate(address, UriKind.Absolute, out uri))
            {
                if (!uri.Scheme.Equals(Uri.UriSchemeFile, StringComparison.OrdinalIgnoreCase))
                {
                    if (this.AllowInternetAddresses)
                    {
                        providerData = (await this.fileDownloader.DownloadStringContentAsync(uri)).Split(new[] { '\r', '\n' });
                    }

                    // Non-file URIs never reach the disk check, even when remote fetching is off.
                    tryInternet = false;
                }
                else
                {
                    // A file URI is reduced to its local path so the File calls receive a plain
                    // path.
                    address = uri.LocalPath;
                    tryInternet = true;
                }
            }
            else
            {
                tryInternet = true;
            }

            // File URIs, as their local path, and relative or unparsable strings reach here;
            // File.Exists returns false rather than throwing on invalid paths.
            if (tryInternet && this.AllowLocalFileSystem && File.Exists(address))
            {
                providerData = File.ReadAllLines(address);
            }

            return providerData;
        }
    }
}

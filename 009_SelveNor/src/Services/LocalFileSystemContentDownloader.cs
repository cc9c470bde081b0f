/*
 * Loads text lines from an address that is either a non-file URI, fetched through the injected
 * downloader when internet addresses are allowed, or a local path or file URI, read from disk when
 * local access is allowed; null is returned when neither applies.
 */
using System;
using System.Threading.Tasks;
using SelveNor.Fta;

namespace SelveNor.Services
{
	public class LocalFileSystemContentDownloader : IFileContentDownloader
	{
		public bool AllowLocalFileSystem { get; set; }

		public LocalFileSystemContentDownloader( IFileDownloader downloader )
		{
			fileDownloader = downloader;
		}

		public bool AllowInternetAddresses
		{
			get { return allowInternetAddress; }
			set
			{
				allowInternetAddress = value;
			}
		}

		private bool allowInternetAddress = true;
		private readonly IFileDownloader fileDownloader;

		public async Task<string[]> DownloadStringContentAsync( string address )
		{
			Uri uri;
			bool useLocal;
			string[] ret = null;
			if ( Uri.TryCreate( address, UriKind.Absolute, out uri ) )
			{
				if ( !uri.Scheme.Equals( "file", StringComparison.OrdinalIgnoreCase ) )
				{
					if ( AllowInternetAddresses )
					{
						var lines = await fileDownloader.DownloadStringContentAsync( uri );
						// Splitting on both '\r' and '\n' turns each CRLF into an extra empty
						// element, e.g. "a\r\nb" gives "a", "", "b".
						ret = lines.Split( '\r', '\n' );
					}
					useLocal = false;
				}
				else
				{
					address = uri.LocalPath;
					useLocal = true;
				}
			}
			else
			{
				// A string that is not an absolute URI is treated as a plain file path.
				useLocal = true;
			}

			// AllowLocalFileSystem defaults to false, so local reads must be switched on, while
			// AllowInternetAddresses starts true.
			if ( useLocal && AllowLocalFileSystem && System.IO.File.Exists( address ) )
			{
				ret = System.IO.File.ReadAllLines( address );
			}

			return ret;
		}
	}
}

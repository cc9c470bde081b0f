/*
 * Downloads files and text through the request factory, passing the shared settings to each
 * request. A file download can go through a ".part" file, which is moved into place only after the
 * whole body has been copied.
 */
using SelveNor.HttpHelpers;
using SelveNor.Settings;
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace SelveNor.Services
{
	public sealed class FileDownloader : IFileDownloader
	{

		private readonly IHttpRequestServiceFactory requestFactory;
		private readonly ISharedSettingsValueProvider settings;

		public FileDownloader(IHttpRequestServiceFactory httpRequestService, ISharedSettingsValueProvider settings) {
			this.requestFactory = httpRequestService;
			this.settings = settings;
		}

		private static void DeleteIfExists(string path) {
			var fi = new FileInfo(path);
			if (fi.Exists)
				fi.Delete();
		}

		public async Task DownloadFileAsync(Uri uri, string localFilePath, bool usePartial) {
			var downloadPath = usePartial ? localFilePath + ".part" : localFilePath;
			try {
				// Any earlier file at the download path is removed first. Without a partial file,
				// a failed download therefore leaves no file at localFilePath.
				DeleteIfExists(downloadPath);
				Utils.TraceInformation(string.Format(CultureInfo.InvariantCulture, "Downloading {0} to {1}", uri, downloadPath));
				await requestFactory
					.Create(uri, settings)
					.WithResponseStreamAsync(async s => {
						using (var outStream = File.Create(downloadPath))
							await s.CopyToAsync(outStream);
					});

				if (usePartial) {
					DeleteIfExists(localFilePath);
					File.Move(downloadPath, localFilePath);
				}
			} catch {
				// delete the part file
				try {
					// IO errors during cleanup are swallowed, so the download exception is the one
					// the caller sees.
					DeleteIfExists(downloadPath);
				} catch (IOException) { }

				// rethrow
				throw;
			}
		}

		public async Task<string> DownloadStringContentAsync(Uri uri) {
			var req = requestFactory.Create(uri, this.settings);
			var resDwnTask = await req.GetResponseContentAsync();

			// basic error handling
			var ex = resDwnTask.CreateResponseException();
			// Errors found in the response are thrown before Data is read.
			if (ex != null)
				throw ex;

			return resDwnTask.Data.Response;
		}
	}

} // end of SelveNor.Services

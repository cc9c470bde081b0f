/*
 * Turns a setting value into e-mail addresses. Text that contains an address is split on commas
 * and semicolons. Any other value goes to the file content downloader, when one is set, which
 * fetches the list. Each entry is trimmed and kept only if it contains the address pattern, and
 * ParseEmailAsync takes the first one.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SelveNor.Services {

	public class EmailParser {

		private readonly IFileContentDownloader fileContentDownloader;

		public EmailParser(IFileContentDownloader fileContentDownloader) {
			this.fileContentDownloader = fileContentDownloader;
		}

		public async Task<string> ParseEmailAsync(string value) {
			var emailArray = await this.ParseEmailsAsync(value);
			return emailArray != null && emailArray.Length > 0 ? emailArray[0] : null;
		}

		public async Task<string[]> ParseEmailsAsync(string value) {
			if (value == null) throw new ArgumentNullException(nameof(value));

			string[] resArray = null;
			if (!string.IsNullOrEmpty(value)) { // if null or empty it means "not set"
				const string dataRegex = @"([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}" +
										 @"\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\" +
										 @".)+))([a-zA-Z]{2,4}|[0-9]{1,13})";
				if (!Regex.IsMatch(value, dataRegex, RegexOptions.IgnoreCase)) {
					if (this.fileContentDownloader != null) {
						resArray = await this.fileContentDownloader.DownloadStringContentAsync(value);
					}
				} else {
					resArray = value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
				}
			}

			// normalize
			if (resArray != null) {
				var finalList = new List<string>();
				foreach (var eml in resArray) {
					if (!string.IsNullOrEmpty(eml)) { 
						var unquoted = eml.Trim();
						if (Regex.IsMatch(unquoted, @"([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}" +
										 @"\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\" +
										 @".)+))([a-zA-Z]{2,4}|[0-9]{1,13})", RegexOptions.IgnoreCase)) {
							finalList.Add(unquoted);
						}
					}
				}
				// An empty outcome is reported as null, never as an empty array.
				return finalList.Count > 0 ? finalList.ToArray() : null;
			} else {
				return null;
			}
		}

	}

} // end of SelveNor.Services

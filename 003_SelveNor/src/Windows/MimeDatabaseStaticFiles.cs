/*
 * Maps file names or paths to MIME types through ASP.NET Core's extension table, falling back to
 * application/octet-stream when the extension is unknown.
 */
using Microsoft.AspNetCore.StaticFiles;

namespace SelveNor.Windows
{
	internal class MimeDatabaseStaticFiles : Fta.IMimeDatabase
	{
		private const string DefaultContentType = "application/octet-stream";

		private readonly FileExtensionContentTypeProvider provider = new();

		/// <summary>
		/// The extension goes through the path lookup, which reads the text after the last dot.
		/// </summary>
		public string GetMimeTypeByExtension(string fileExtension)
		{
			return GetMimeTypeByFilePath(fileExtension);
		}

		public string GetMimeTypeByFilePath(string filePath)
		{
			if (provider.TryGetContentType(filePath, out var result))
			{
				return result;
			}

			return DefaultContentType;
		}
	}
}

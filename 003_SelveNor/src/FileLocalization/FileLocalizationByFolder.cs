/*
 * Serves resources for a property name out of a shared folder. GetObject asks the folder for files
 * matching the name and reads the single match fully into memory. It then turns the bytes into a
 * UTF-8 string, an image, an icon, a MemoryStream or a raw byte array. The kind is taken from a
 * short extension table first; failing that, the MIME database is asked, by local path when the
 * folder gives one and otherwise by extension. No match gives null and two or more throw. The
 * other ILocalization members do nothing and return false or null, so only object lookups come
 * from here.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using SelveNor.Fta;
using SelveNor.Localization;
using SelveNor.Settings;

namespace SelveNor.FileLocalization
{
    internal struct FileLocalizationByFolder : ILocalization
    {
        /// <summary>
        /// Compares the extension without its dot, ignoring case, so "png" and "PNG" both give
        /// Image. An empty or unlisted extension gives null, which makes GetObject fall back to the
        /// MIME database.
        /// </summary>
        private static MimeMode? GetMimeModeFromExtension(string extension)
        {
            switch (extension.ToUpperInvariant())
            {
                case "TXT":
                case "XML":
                    return MimeMode.Text;
                case "BMP":
                case "PNG":
                    return MimeMode.Image;
                case "ICO":
                    return MimeMode.Icon;
                case "WAV":
                    return MimeMode.Stream;
            }

            return null;
        }

        /// <summary>
        /// A null MIME type is treated as empty and yields ByteArray. Only the part before the
        /// first '/' picks the case, except that "image/x-icon" becomes Icon while "image/png"
        /// stays Image. "audio/wav" gives Stream and "application/pdf" gives ByteArray.
        /// </summary>
        private static MimeMode GetMimeModeFromMimeType(string fileMimeType)
        {
            string[] parts = (fileMimeType ?? "").Split('/');
            switch (parts[0].ToUpperInvariant())
            {
                case "TEXT":
                    return MimeMode.Text;
                case "IMAGE":
                    if (parts.Length > 1 && parts[1].Equals("x-icon", StringComparison.OrdinalIgnoreCase))
                        return MimeMode.Icon;

                    return MimeMode.Image;
                case "AUDIO":
                case "VIDEO":
                case "STREAM":
                    return MimeMode.Stream;
                default:
                    return MimeMode.ByteArray;
            }
        }

        private enum MimeMode
        {
            Text,
            Image,
            Icon,
            Stream,
            ByteArray
        }

        private readonly ISharedFolder _folder;
        private readonly IMimeDatabase _mimeDb;

        public FileLocalizationByFolder(ISharedFolder folder, IMimeDatabase mimeDb)
        {
            _folder = folder;
            _mimeDb = mimeDb;
        }

        public object GetObject(string propertyName)
        {
            // Two results are enough to tell none, one and many apart without enumerating every
            // match.
            string[] filesFound = _folder.EnumerateFiles(propertyName, "*").Take(2).ToArray();

            switch (filesFound.Length)
            {
                case 0:
                    return null;
                case 1:
                    string filePath = filesFound.First();
                    string ext = Path.GetExtension(filePath);

                    byte[] content;
                    using (Stream stream = _folder.Open(filePath))
                    {
                        // The buffer is sized from the stream's reported Length before any read.
                        content = new byte[stream.Length];
                        // Reads repeat until the whole buffer is filled; the stream must
                        // report its Length.
                        int offset = 0;
                        int read;
                        while (offset < content.Length && (read = stream.Read(content, offset, content.Length - offset)) > 0)
                            offset += read;
                    }

                    // Path.GetExtension keeps the leading dot, so ".Txt" is trimmed to "Txt"
                    // before the table lookup.
                    MimeMode? modeFromExtension = GetMimeModeFromExtension(ext.TrimStart('.'));
                    if (!modeFromExtension.HasValue)
                    {
                        // With no local path, the lookup by extension receives ext with its dot
                        // still attached.
                        string localPath = _folder.GetLocalPath(filePath);
                        modeFromExtension = !string.IsNullOrEmpty(localPath)
                            ? GetMimeModeFromMimeType(_mimeDb.GetMimeTypeByFilePath(localPath))
                            : GetMimeModeFromMimeType(_mimeDb.GetMimeTypeByExtension(ext));
                    }

                    // Value is always set here, because the MIME-type mapping never returns null.
                    switch (modeFromExtension.Value)
                    {
                        case MimeMode.Text:
                            return Encoding.UTF8.GetString(content);
                        case MimeMode.Image:
                            return ImageUtilities.GetImageAsObject(content, ImageType.BitmapImage);
                        case MimeMode.Icon:
                            return ImageUtilities.GetImageAsObject(content, ImageType.Icon);
                        case MimeMode.Stream:
                            return new MemoryStream(content);
                        case MimeMode.ByteArray:
                            return content;
                        default:
                            throw new NotImplementedException(modeFromExtension.Value.ToString());
                    }
                default:
                    // Only the first two names are reported, since the enumeration was cut at two.
                    throw new System.Reflection.AmbiguousMatchException(
                        string.Format(CultureInfo.CurrentCulture, "Two or more files found for property {0} in folder {1}: {2}, {3}",
                                      propertyName, _folder.FullName, filesFound[0], filesFound[1]));
            }
        }

        /// <summary>
        /// Both ApplyResources overloads report that nothing was applied.
        /// </summary>
        public bool ApplyResources(object propertyProvider, string objectName)
        {
            return false;
        }

        public bool ApplyResources(object propertyProvider, string objectName, string text)
        {
            return false;
        }

        public void SetFilter(IBrandingFilter brandingFilter)
        {
        }

        public string GetString(string propertyName)
        {
            return null;
        }

        public void SetPropertyProviders(object[] propertyProviders)
        {
        }
    }
}

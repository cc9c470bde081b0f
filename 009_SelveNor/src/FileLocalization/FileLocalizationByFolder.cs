/*
 * Serves localized resources as files from one shared folder: the folder is asked for files under
 * a property name, and the single match is read whole and returned as text, an image, an icon, a
 * memory stream or raw bytes. The kind of result comes first from a fixed table of file extensions
 * and, for any other extension, from the MIME database by the file's local path or, when there is
 * none, by its extension. Only object lookup does any work; string lookup and the other interface
 * members do nothing or report failure.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using SelveNor.Fta;
using SelveNor.Localization;
using SelveNor.Settings;

namespace SelveNor.FileLocalization
{
    /// <summary>
    /// Holds only the folder and MIME database it was built with, so each instance answers lookups
    /// for that one folder.
    /// </summary>
    struct FileLocalizationByFolder : ILocalization
    {
        readonly ISharedFolder _folder;
        readonly IMimeDatabase _mimeDb;

        public FileLocalizationByFolder(ISharedFolder folder, IMimeDatabase mimeDb)
        {
            _folder = folder;
            _mimeDb = mimeDb;
        }

        /// <summary>
        /// Case-insensitive lookup of an extension given without its dot, e.g. "png" becomes "PNG"
        /// and gives Image; any extension outside these six gives null, and the caller then falls
        /// back to the MIME database.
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
                default:
                    return null;
            }
        }

        /// <summary>
        /// Maps by the part before the slash: "image/x-icon" gives Icon, "image/png" gives Image
        /// and "text/plain" gives Text; null, empty or unknown types such as "application/json" end
        /// as ByteArray.
        /// </summary>
        private static MimeMode GetMimeModeFromMimeType(string fileMimeType)
        {
            var parts = (fileMimeType ?? "").Split('/');
            if (parts.Length > 0)
            {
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
                }
            }

            return MimeMode.ByteArray;
        }

        public object GetObject(string propertyName)
        {
            // Two matches are enough to detect ambiguity, so enumeration stops there.
            var foundFiles = _folder.EnumerateFiles(propertyName, "*").Take(2).ToArray();

            switch (foundFiles.Length)
            {
                case 0:
                    return null;
                case 1:
                    var fileName = foundFiles.First();
                    var fileExtension = Path.GetExtension(fileName);
                    byte[] fileData;

                    using (var fileStream = _folder.Open(fileName))
                    {
                        fileData = new byte[fileStream.Length];
                        var totalRead = 0;
                        int bytesRead;
                        // Loops because one Read call may return fewer bytes than asked; it stops
                        // when the buffer is full or the stream ends, and any unread tail stays
                        // zero.
                        while (totalRead < fileData.Length && (bytesRead = fileStream.Read(fileData, totalRead, fileData.Length - totalRead)) > 0)
                            totalRead += bytesRead;
                    }

                    // Path.GetExtension keeps the leading dot, which is trimmed for the table but
                    // kept for the database lookup below; a file with no extension gives an empty
                    // string and so goes to the database.
                    var mimeMode = GetMimeModeFromExtension(fileExtension.TrimStart('.'));
                    if (!mimeMode.HasValue)
                    {
                        var fileLocalPath = _folder.GetLocalPath(fileName);
                        if (!string.IsNullOrEmpty(fileLocalPath))
                        {
                            mimeMode = GetMimeModeFromMimeType(_mimeDb.GetMimeTypeByFilePath(fileLocalPath));
                        }
                        else
                        {
                            mimeMode = GetMimeModeFromMimeType(_mimeDb.GetMimeTypeByExtension(fileExtension));
                        }
                    }

                    switch (mimeMode.Value)
                    {
                        case MimeMode.Text:
                            return Encoding.UTF8.GetString(fileData);
                        case MimeMode.Image:
                            return ImageUtilities.GetImageAsObject(fileData, ImageType.BitmapImage);
                        case MimeMode.Icon:
                            return ImageUtilities.GetImageAsObject(fileData, ImageType.Icon);
                        case MimeMode.Stream:
                            // The caller owns the returned stream over the file bytes.
                            return new MemoryStream(fileData);
                        case MimeMode.ByteArray:
                            return fileData;
                        default:
                            throw new NotImplementedException(mimeMode.Value.ToString());
                    }
                // Both clashing file names go into the message.
                default:
                    throw new AmbiguousMatchException(
                        string.Format(CultureInfo.CurrentCulture, "Two or more files found for property {0} in folder {1}: {2}, {3}",
                        propertyName,
                        _folder.FullName,
                        foundFiles[0],
                        foundFiles[1]));
            }
        }

        enum MimeMode
        {
            Text,
            Image,
            Icon,
            Stream,
            ByteArray
        }

        /// <summary>
        /// These members take no part in file lookup and return false, null or nothing.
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
            //NA
        }

        public string GetString(string propertyName)
        {
            return null;
        }

        public void SetPropertyProviders(object[] propertyProviders)
        {
            // no implementation
        }
    }
}

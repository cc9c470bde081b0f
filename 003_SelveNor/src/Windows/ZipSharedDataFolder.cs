/*
 * Presents one folder inside an open zip archive as a shared folder. ToZipPath turns the folder
 * path and a file name into a zip entry name with forward slashes. Open looks up a single entry by
 * that name, while the enumerators and Exists go through GetEntriesByPath, which yields only the
 * folder's direct children by their bare names. The archive belongs to the caller, and the
 * optional extract path lets callers reach files already unpacked on disk.
 */
using SelveNor.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;

namespace SelveNor.Windows
{
    /// <summary>
    /// Knows how to read files out of zip directories.  
    /// </summary>
    public class ZipSharedDataFolder : ISharedFolder
    {
        private readonly string _folderPath;
        private ZipArchive _zipFile;
       
        // Zip files use the forward slash no matter what
        private const char ZipFolderSeparator = '/';


        private readonly string _cachedExtractPath;

        public ZipSharedDataFolder(ZipArchive zipFile, string folderPath, string cachedExtractPath)
        {
            _folderPath = folderPath;
            _zipFile = zipFile;
            _cachedExtractPath = cachedExtractPath;          
        }

        /// <summary>
        /// With no file name it returns the folder prefix ending in a slash, for example "loc"
        /// becomes "loc/". With a name it joins the two, so on Windows "loc" and "a.xml" become
        /// "loc\a.xml" and then "loc/a.xml".
        /// </summary>
        private string ToZipPath(string fileName)
        {
            string findPath = _folderPath;
            if (string.IsNullOrEmpty(fileName))
            {
                if (findPath[findPath.Length - 1] != ZipFolderSeparator)
                {
                    findPath += "/";
                }
            }
            else
            {
                findPath = Path.Combine(findPath, fileName);
            }

            if (ZipFolderSeparator != Path.DirectorySeparatorChar)
            {
                findPath = findPath.Replace(Path.DirectorySeparatorChar, ZipFolderSeparator);
            }
            return findPath;
        }

        /// <summary>
        /// Scans every entry with a case-insensitive full-name match and opens the first hit; it
        /// returns null when no entry matches.
        /// </summary>
        public Stream Open(string fileName)
        {
            string findPath = ToZipPath(fileName);
            foreach (ZipArchiveEntry entry in this._zipFile.Entries)
            {
                if (string.Equals(findPath, entry.FullName, StringComparison.OrdinalIgnoreCase))
                {
                    return entry.Open();
                }
            }
            return null;
        }

        /// <summary>
        /// The file name is compared without its extension. An extension of "*" accepts any
        /// extension; otherwise the extension is compared without its dot, so "xml" matches
        /// "strings.xml".
        /// </summary>
        public IEnumerable<string> EnumerateFiles(string fileName, string extension)
        {
            foreach (KeyValuePair<string, ZipArchiveEntry> pair in GetEntriesByPath())
            {
                var filePath = pair.Key;


                if (string.Equals(Path.GetFileNameWithoutExtension(filePath), fileName,
                    StringComparison.OrdinalIgnoreCase))
                {
                    if (extension == "*" ||
                        string.Equals(Path.GetExtension(filePath).TrimStart('.'), extension,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        yield return filePath;
                    }
                }
            }
        }

        /// <summary>
        /// Matches names with exactly one inner dot before the extension. For example,
        /// "strings.de.xml" splits into "strings" and "de", so it matches fileName "strings" with
        /// extension "xml", while "strings.xml" and "strings.a.b.xml" do not.
        /// </summary>
        public IEnumerable<string> EnumerateFilesWithSubExtensions(string fileName, string extension)
        {
            foreach (KeyValuePair<string, ZipArchiveEntry> pair in GetEntriesByPath())
            {
                var filePath = pair.Key;
                var withoutExtension = Path.GetFileNameWithoutExtension(filePath);
                var withSubExtensions = withoutExtension.Split('.');
                if (withSubExtensions.Length == 2 &&
                    string.Equals(Path.GetFileNameWithoutExtension(withSubExtensions[0]), fileName,
                        StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(Path.GetExtension(filePath).TrimStart('.'), extension,
                        StringComparison.OrdinalIgnoreCase))
                {
                    yield return filePath;
                }
            }
        }

        public string GetLocalPath(string fileName)
        {

            
            // Without an extract path there is no local copy, so it returns null; otherwise the
            // path points inside the unpacked tree.
            return string.IsNullOrEmpty(_cachedExtractPath)
                ? null
                : Path.Combine(_cachedExtractPath, _folderPath, fileName);
        }

        private IEnumerable<KeyValuePair<string, ZipArchiveEntry>> GetEntriesByPath()
        {
            string findPath = ToZipPath(null);
            foreach (ZipArchiveEntry entry in _zipFile.Entries)
            {

                string entryFullName = entry.FullName;
                // A case-insensitive prefix match. For the prefix "loc/", entry "loc/a.xml" yields
                // "a.xml", while "loc/sub/b.xml" is skipped below. The folder's own entry "loc/",
                // if present, yields an empty name.
                if (entryFullName.StartsWith(findPath,
                    StringComparison.OrdinalIgnoreCase))
                {
                    string rest = entryFullName.Substring(findPath.Length);
                    // Only direct children of the folder; entries in subfolders are skipped
                    if (!rest.Contains(ZipFolderSeparator))
                    {
                        yield return new KeyValuePair<string, ZipArchiveEntry>(rest, entry);
                    }
                }

            }
        }

        /// <summary>
        /// True as soon as one direct child, or the folder's own directory entry, exists.
        /// </summary>
        public bool Exists => GetEntriesByPath().Any();
        

        /// <summary>
        /// The extracted location when an extract path is set, otherwise the folder's path inside
        /// the zip.
        /// </summary>
        public string FullName => string.IsNullOrEmpty(_cachedExtractPath) ? _folderPath : Path.Combine(_cachedExtractPath, this._folderPath);
    }
}

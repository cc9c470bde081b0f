/*
 * Exposes one directory as a shared folder. It builds paths inside that directory, lists top-level
 * files that match a name and extension, and opens existing files for reading.
 */
using SelveNor.Settings;

namespace SelveNor.Windows
{
    public class FileSystemSharedDataFolder: ISharedFolder
    {
        private readonly DirectoryInfo _folder;

        public FileSystemSharedDataFolder(string folderPath) 
        {
            _folder = new DirectoryInfo(folderPath);
        }
        
        public string GetLocalPath(string fileName)
        {
            return Path.Combine(_folder.FullName, fileName);
        }

        public string FullName => _folder.FullName;

        /// <summary>
        /// With fileName "Foo" and extension "resx", the pattern becomes "Foo.*.resx", so
        /// culture-tagged files such as "Foo.de.resx" match; a leading dot on the extension is
        /// trimmed.
        /// </summary>
        public IEnumerable<string> EnumerateFilesWithSubExtensions(string fileName, string extension)
        {
            if (extension == null)
            {
                throw new ArgumentNullException(nameof(extension));
            }

            return EnumerateFiles(fileName, "*." + extension.TrimStart('.'));
        }
        public IEnumerable<string> EnumerateFiles(string fileName, string extension)
        {
            if (extension == null)
            {
                throw new ArgumentNullException(nameof(extension));
            }

            // Only the directory itself is searched, and only bare file names are returned; "Foo"
            // with "resx" uses the pattern "Foo.resx".
            return _folder.EnumerateFiles(fileName + "." + extension.TrimStart('.'), SearchOption.TopDirectoryOnly).Select(f => f.Name);
        }
        
        public bool Exists => _folder.Exists;

        public Stream? Open(string fileName)
        {
            // Returns null instead of throwing when the file is missing; the caller owns and
            // disposes the returned stream.
            var fi = new FileInfo(GetLocalPath(fileName));
            if (fi.Exists)
            {
                // FileShare.ReadWrite lets other processes keep the file open for writing while it
                // is being read.
                return fi.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }

            return null;
        }
    }
}

/*
 * Resolves shared folders as subdirectories of a root path set by Open, which must be called
 * before GetFolder because the root starts unset.
 */
using SelveNor.Settings;

namespace SelveNor.Windows
{
    public sealed class FileSystemSharedDataProvider : ISharedDataProvider, IDisposable
    {
        private string _rootFolderPath;

        public ISharedFolder GetFolder(string folderPath)
        {
            return new FileSystemSharedDataFolder(Path.Combine(_rootFolderPath, folderPath));
        }

        public void Open(string rootPath)
        {
            _rootFolderPath = rootPath;
        }

        /// <summary>
        /// Holds no resources, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

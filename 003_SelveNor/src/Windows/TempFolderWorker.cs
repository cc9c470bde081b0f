/*
 * Hands out temporary files under a per-host folder in the system temp directory, each file in its
 * own numbered subfolder, and deletes the whole folder tree on dispose. TempFileWorker creates
 * that subfolder only when the file is first created.
 */
using System.Globalization;

namespace SelveNor.Windows
{
    public sealed class TempFolderWorker : IDisposable
    {
        private readonly string tempPath;
        private int fileCount;

        public TempFolderWorker(IEnvironmentInformation processInfo)
        {
            if (processInfo == null)
            {
                throw new ArgumentNullException(nameof(processInfo));
            }

            tempPath = Path.Combine(Path.GetTempPath(), "SelveNor", processInfo.HostApplicationOrPluginId);
        }

        public void Dispose()
        {
            try
            {
                // Deletes recursively; a folder that was never created raises
                // DirectoryNotFoundException, which is an IOException, so it is ignored along with
                // locked files.
                Directory.Delete(tempPath, true);
            }
            catch (IOException)
            {
                // Empty folder isn't actually a big deal if we can't delete it right away.
            }
        }

        public TempFileWorker GetFile(string fileName)
        {
            // The counter gives every call its own subfolder, so two calls with "a.txt" map to
            // 00000\a.txt and 00001\a.txt and never collide.
            return new TempFileWorker(
                new FileInfo(Path.Combine(tempPath, (fileCount++).ToString("00000", CultureInfo.InvariantCulture), fileName)));
        }
    }

    public class TempFileWorker
    {
        private readonly FileInfo _file;

        public TempFileWorker(FileInfo file)
        {
            _file = file;
        }

        public FileInfo File => _file;

        public Stream CreateFile()
        {
            if (!_file.Directory.Exists)
            {
                _file.Directory.Create();
            }

            // Create overwrites an existing file, and the caller owns the returned stream.
            return _file.Create();
        }
    }
}

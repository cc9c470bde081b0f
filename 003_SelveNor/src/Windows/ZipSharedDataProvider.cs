/*
 * Provides shared folders backed by one zip file: a local file when the root is a file URI,
 * otherwise a downloaded copy. Open picks the file, and for a remote root downloads it, waiting
 * only when no copy is on disk yet. GetFolder calls EnsureCachedFile, which reopens the archive
 * whenever the file's write time changes and unpacks it into the extract folder. One semaphore
 * keeps downloading and reopening from overlapping.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SelveNor.Properties;
using SelveNor.Services;
using SelveNor.Settings;
using System.IO;
using System.IO.Compression;

namespace SelveNor.Windows
{
    public sealed class ZipSharedDataProvider : ISharedDataProvider, IDisposable
    {
        /// <summary>
        /// The open archive and the write time it was opened at; a different write time on disk
        /// triggers a reopen.
        /// </summary>
        ZipArchive cachedFile;
        DateTime fileReadAt;
        

        public void Dispose()
        {
            if(cachedFile != null)
            {
                cachedFile.Dispose();
                cachedFile = null;
            }         
            this.semaphore.Dispose();
        }

        public string ExtractDownloadedSettingsFolderName { get; set; } = Properties.Settings.Default.ExtractDownloadedSettingsFolderName;

        readonly IFileDownloader fileDownloader;
        
        readonly SemaphoreSlim semaphore = new SemaphoreSlim(1);
        string cachedExtractPath;



        public ZipSharedDataProvider(IFileDownloader fileDownloader)
        {
            this.fileDownloader = fileDownloader;
        }

        private async Task DownloadFileAsync(Uri uri, string downloadTo)
        {
            // Holding the semaphore during the download keeps EnsureCachedFile from opening a
            // half-written file.
            await semaphore.WaitAsync();
            try
            {
                await fileDownloader.DownloadFileAsync(uri, downloadTo, true);
            }
            finally
            {
                semaphore.Release();
            }
            // Called after the release: the semaphore has a count of one and does not re-enter, so
            // calling it inside the try would deadlock.
            EnsureCachedFile();
        }

        

        private void EnsureCachedFile()
        {
            // Does nothing until Open has chosen a file, or while that file does not exist.
            if (cachedInfo != null)
            {
                // FileInfo caches its attributes, so Refresh is needed to see a fresh download's
                // existence and write time.
                cachedInfo.Refresh();
                if (cachedInfo.Exists)
                {
                    semaphore.Wait();
                    try
                    {
                    if (cachedFile != null)
                    {
                        // Just check if we need to reload the file. 
                        if (cachedInfo.LastWriteTimeUtc != fileReadAt)
                        {
                            cachedFile.Dispose();
                            cachedFile = null;
                        }

                    }

                    if (cachedFile == null)
                    {
                        try
                        {
                            // Recorded before opening, so a failed open leaves cachedFile null and
                            // the next call tries again.
                            this.fileReadAt = cachedInfo.LastWriteTimeUtc;
                            cachedFile = ZipFile.OpenRead(cachedInfo.FullName);
                            if (!string.IsNullOrEmpty(cachedExtractPath))
                            {
                                var dirInfo = new DirectoryInfo(cachedExtractPath);

                                if (dirInfo.Exists)
                                {
                                    // Leftover .tmp files under the extract folder are removed
                                    // before unpacking; a file that cannot be deleted is traced
                                    // and skipped.
                                    foreach (var file in dirInfo.EnumerateFiles("*.tmp",
                                        System.IO.SearchOption.AllDirectories))
                                    {
                                        try
                                        {
                                            file.Delete();
                                        }
                                        catch (IOException e)
                                        {
                                            Utils.Trace(e);
                                        }
                                    }
                                }

                                var extractRoot = Path.GetFullPath(cachedExtractPath);
                                // The trailing separator stops a sibling such as "extract2" from
                                // passing the prefix test for "extract".
                                if (!extractRoot.EndsWith(Path.DirectorySeparatorChar))
                                {
                                    extractRoot += Path.DirectorySeparatorChar;
                                }
                                var pathComparison = OperatingSystem.IsWindows()
                                    ? StringComparison.OrdinalIgnoreCase
                                    : StringComparison.Ordinal;

                                foreach (ZipArchiveEntry zipFile in cachedFile.Entries)
                                {
                                    try
                                    {

                                        // Directory entries have an empty Name and are skipped;
                                        // their folders are created as files are written.
                                        if (!string.IsNullOrEmpty(zipFile.Name))
                                        {
                                            var findPath = Path.GetFullPath(Path.Combine(cachedExtractPath, zipFile.FullName));
                                            // Entries that resolve outside the extract root, such
                                            // as a name with "../", are not written.
                                            if (!findPath.StartsWith(extractRoot, pathComparison))
                                            {
                                                continue;
                                            }
                                            
                                            var path = new DirectoryInfo(Path.GetDirectoryName(findPath));
                                            if (!path.Exists) path.Create();
                                            
                                            // Overwrites earlier copies; an IOException on one
                                            // entry is traced and the rest still extract.
                                            zipFile.ExtractToFile(findPath, true); 
                                        }

                                    }
                                    catch (IOException e)
                                    {
                                        Utils.Trace(e);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Utils.Trace(e);
                        }
                    }
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }
            }
        }


        public ISharedFolder GetFolder(string folderPath)
        {
            EnsureCachedFile();
            // Null when no archive could be opened; every folder shares the one cached archive.
            return cachedFile == null ? null : new ZipSharedDataFolder(cachedFile, folderPath, cachedExtractPath);
        }

        public string DataFolder { get; set; }
        private FileInfo cachedInfo;
        public void Open(string rootPath)
        {

            
            Uri uri;
            // Only an absolute URI is used; any other root leaves the earlier state untouched.
            if (!string.IsNullOrEmpty(rootPath) && Uri.TryCreate(rootPath, UriKind.Absolute, out uri))
            {
                
                if (string.IsNullOrEmpty(DataFolder))
                {
                    cachedExtractPath = null;
                }
                else
                {
                    // The extract folder is DataFolder joined with the configured folder name;
                    // with no DataFolder nothing is unpacked.
                    cachedExtractPath = Path.Combine(DataFolder, Properties.Settings.Default.ExtractDownloadedSettingsFolderName);
                }

                if (uri.IsFile)
                {
                    cachedInfo = new FileInfo(uri.LocalPath);

                }
                else
                {
                    // Remote archives are kept next to the extract folder as a .zip file with the
                    // same path.
                    var farget = cachedExtractPath + ".zip";

                    cachedInfo = new FileInfo(farget);

                   
                    
                    Task task = Task.Run(() =>
                    {
                        return DownloadFileAsync(uri, farget);
                    });
                    // When an earlier copy exists the download runs in the background and that
                    // copy is used meanwhile; only a first download is waited on.
                    if (!File.Exists(farget))
                    {
                        Utils.TaskWait(task);
                    }

                }
                
            }
        }
    }
}

/*
 * Maps remote folders to local directories and downloads remote files into them. RootFolderId must
 * be set, directly or by QueryStorageAsync, before any path is resolved. ResolveLocalFolderPath
 * builds a folder's name chain from cached chains in the storage info, asks the remote API for the
 * missing folders and caches what it learns. SaveLocalFile writes the download to a side file and
 * swaps it into place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SelveNor.FileSystem
{
    public class FileSystemTrackRemoteDiskChanges
    {
        private static readonly char[] invalidPathChargs = Path.GetInvalidPathChars();
        private static readonly char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
        private readonly RemoteStorageInfo _storageInfo;
        private readonly ITrackRemoteDiskChanges _remoteDisk;

        public FileSystemTrackRemoteDiskChanges(RemoteStorageInfo remoteStorageInfo, ITrackRemoteDiskChanges remoteDisk)
        {
            _storageInfo = remoteStorageInfo;
            _remoteDisk = remoteDisk;
        }

        public String RootFolderId { get; set; }

        public async Task QueryStorageAsync()
        {
            RootFolderId = (await _remoteDisk.RemoteDiskAPI.GetRootFolderInfoAsync()).Id;
        }

        private String ResolveLocalFolderPath(String folderId)
        {
            if (String.IsNullOrEmpty(RootFolderId))
            {
                throw new InvalidOperationException("Set RootFolderId first, or call QueryStorageAsync");
            }
            RemoteMoniker[] parentFolderChain = _storageInfo.GetParentFolderChain(folderId);
            if (parentFolderChain == null)
            {
                List<RemoteMoniker> list = new();
                Int32 startCacheAfter = 0;
                String thisFolderId = folderId;
                // On a cache miss, walks upward from the folder, prepending each fetched folder,
                // until it reaches a cached ancestor chain, a folder the API does not return, or
                // the root. Example: C under B under root R gives [B, C], and R is left out.
                while (!String.IsNullOrEmpty(thisFolderId))
                {
                    RemoteMoniker[] cachedParentFolderChain = _storageInfo.GetParentFolderChain(thisFolderId);
                    if (cachedParentFolderChain != null)
                    {
                        // The cached chain ends with thisFolderId and already holds its ancestors,
                        // so the walk stops here.
                        list.InsertRange(0, cachedParentFolderChain);
                        startCacheAfter = cachedParentFolderChain.Length + 1;
                        break;
                    }
                    else
                    {
                        RemoteFolderInfo task = _remoteDisk.RemoteDiskAPI.GetFolderInfoAsync(thisFolderId).Result;
                        if (task == null || (task.Id == RootFolderId && String.IsNullOrEmpty(task.ParentFolderId)))
                        {
                            break;
                        }
                        list.Insert(0, new RemoteMoniker(task.Id, task.Name));
                        thisFolderId = task.ParentFolderId;
                    }
                }
                parentFolderChain = list.ToArray();
                // Stores each prefix from index startCacheAfter on as the chain of its last
                // folder; in the example B gets [B] and C gets [B, C].
                for (Int32 i = startCacheAfter; i < list.Count; i++)
                {
                    _storageInfo.Set(list[i], list.Take(i + 1).ToArray());
                }
            }
            // Each name is sanitized on its own and joined with the platform separator, giving
            // LocalRootPath/B/C in the example.
            return Path.Combine(_storageInfo.LocalRootPath, String.Join(new String(Path.DirectorySeparatorChar, 1), parentFolderChain.Select(c => ResolveFolderName(c.Name))));
        }

        private static String ResolveFolderName(String sourceName)
        {
            return ReplaceInvalidChars(sourceName, invalidFileNameChars);
        }

        /// <summary>
        /// Replaces every occurrence of each invalid character with '-', then turns "." and ".."
        /// into "-" and "--" so a name cannot mean the current or parent directory. Example: "a/b"
        /// becomes "a-b".
        /// </summary>
        private static String ReplaceInvalidChars(String name, Char[] invalidChars)
        {
            while (true)
            {
                Int32 nextInvalidChar = name.IndexOfAny(invalidChars);
                if (nextInvalidChar < 0)
                {
                    break;
                }
                name = name.Replace(name[nextInvalidChar], '-');
            }
            if (name == "." || name == "..")
            {
                name = new String('-', name.Length);
            }
            return name;
        }

        public async Task SaveLocalFile(IRemoteFileHandler file)
        {
            DirectoryInfo localDirectory = new(ResolveLocalFolderPath(file.FileInfo.FolderId));
            if (!localDirectory.Exists)
            {
                localDirectory.Create();
            }
            String filePath = Path.Combine(localDirectory.FullName, ReplaceInvalidChars(file.FileInfo.Name, invalidFileNameChars));
            IDisposable lockFile = null;
            FileInfo fi = new(filePath);
            try
            {
                // Holding the target open for writing while allowing readers keeps other writers
                // out during the download; OpenOrCreate also makes sure a destination exists for
                // File.Replace.
                lockFile = fi.Open(FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
            }
            catch (IOException)
            {
                // If the target cannot be opened, the download runs without a lock.
                lockFile = null;
            }
            Console.WriteLine("Downloading " + filePath);
            FileInfo partFileInfo;
            using (lockFile)
            {
                // The target keeps its old content until the download into this sibling file has
                // finished.
                partFileInfo = new(filePath + ".temp-download");
                await file.ReadFromRemoteAsync(0, async (s) =>
                {
                    using (var downloadTo = partFileInfo.Open(FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        await s.CopyToAsync(downloadTo);
                    }
                });
            }
            //ok. File downloaded into partFileInfo. Let's do atomic replace.
            String backupName = filePath + ".backup";
            // With the lock released, Replace moves the download onto the target and keeps the old
            // content under ".backup" until it is deleted below.
            fi = partFileInfo.Replace(filePath, backupName);
            fi.LastWriteTimeUtc = file.FileInfo.UpdatedAt;
            fi.CreationTimeUtc = file.FileInfo.CreatedAt;
            File.Delete(backupName);
        }
    }
}

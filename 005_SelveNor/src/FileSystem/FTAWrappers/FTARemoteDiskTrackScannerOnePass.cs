/*
 * Scans the whole remote disk in one call: it walks the folder tree from the root and returns
 * every file it finds as a single batch. HasMore is false and NextAnchor null on every result, and
 * the anchor argument is never read, so each call repeats the full scan.
 */
using System;
using System.Collections.Generic;
using SelveNor.Fta;

namespace SelveNor.FileSystem.FTAWrappers
{
    public class FTARemoteDiskTrackScannerOnePass : FTARemoteDiskTrackScannerBase
    {
        public FTARemoteDiskTrackScannerOnePass() : this(new RemoteDiskParser())
        {
        }

        public FTARemoteDiskTrackScannerOnePass(RemoteDiskParser disk) : base(disk)
        {
        }

        public override async Task<RemoteFileChangesInfo> GetChangesSinceAsync(string anchor)
        {
            // The root is read as the parser reads it (root_folder/id): FileShareInfo.RootFolder goes through
            // RemoteFolderInfo's data contract (Moniker), which leaves its Id empty.
            var rootFolder = await RemoteDisk.GetRootFolderInfoAsync();
            // The root's own files are included, since the recursion starts at the root id.
            var files = await CollectFilesByFolderRecursiveAsync(rootFolder.Id);
            var changes = new RemoteFileChangesInfo
            {
                BatchChanges = files,
                HasMore = false,
                NextAnchor = null,
            };
            return changes;
        }

        /// <summary>
        /// Depth-first: a folder's own files come first, then each subfolder's files in the order
        /// the API lists the subfolders. Subfolders are awaited one after another, so only one
        /// folder request runs at a time.
        /// </summary>
        protected async Task<RemoteFileInfo[]> CollectFilesByFolderRecursiveAsync(string folderId)
        {
            var folder = await RemoteDisk.GetFolderInfoAsync(folderId);
            var files = new List<RemoteFileInfo>();
            // Files and Folders may be null in the API result, and null is treated as empty.
            if (folder.Files is not null)
                files.AddRange(folder.Files);
            if (folder.Folders is not null && folder.Folders.Length > 0) {
                var lockObj = new object();
                foreach (var f in folder.Folders) {
                    var subFiles = await CollectFilesByFolderRecursiveAsync(f.Id);
                    if (subFiles.Length > 0) {
                        lock (lockObj)
                            files.AddRange(subFiles);
                    }
                }
            }
            return files.ToArray();
        }
    }
}

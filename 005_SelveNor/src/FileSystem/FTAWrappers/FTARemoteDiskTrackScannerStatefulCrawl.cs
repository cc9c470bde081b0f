/*
 * Scans the remote disk in steps through a crawl driver whose progress is carried in the anchor
 * string. Each GetChangesSinceAsync call restores the driver from the anchor, asks it for the next
 * folders to visit, fetches each one, reports its subfolders back to the driver and collects its
 * files. The driver's serialized state becomes the next anchor, and HasMore stays true until the
 * driver reports completion.
 */
using System;
using System.Collections.Generic;
using SelveNor.CrawlEngine;
using SelveNor.Fta;

namespace SelveNor.FileSystem.FTAWrappers
{
    class FTARemoteDiskTrackScannerStatefulCrawl : FTARemoteDiskTrackScannerBase
    {
        private readonly MockServerDepthFirstDriver _crawlDriver = new MockServerDepthFirstDriver();

        public FTARemoteDiskTrackScannerStatefulCrawl(RemoteDiskParser disk) : base(disk)
        {
            // The share is the only volume, and a null path stands for its root.
            _crawlDriver.SetAvailableVolumes(new []{new FolderMoniker{VolumeId = disk.ShareId, FullPath = null}});
        }

        public override async Task<RemoteFileChangesInfo> GetChangesSinceAsync(string anchor)
        {
            _crawlDriver.StateHandler.Deserialize(anchor);
            var folderRequests = _crawlDriver.ContinueSearch();
            var files = new List<RemoteFileInfo>();
            foreach (var folderRequest in folderRequests.CrawlFolders)
            {
                string folderId;
                // A null or empty path marks the root, whose id comes from the share info.
                if (String.IsNullOrEmpty(folderRequest.Folder.FullPath))
                {
                    // Root - get the shareinfo
                    folderId = (await RemoteDisk.GetShareInfoAsync(RemoteDisk.ShareId)).RootFolder.Id;
                }
                else
                {
                    // The last segment in our folder path is our id
                    var u = new Uri(folderRequest.Folder.FullPath);
                    // Paths reported below have the form \\share\id, which Uri reads as host share
                    // with path /id, so Segments[1] is the folder id, e.g. \\S1\F7 gives F7.
                    folderId = u.Segments[1].TrimEnd('/');
                }
                // The time taken by the folder request is passed to the driver as Duration.
                var dtNow = DateTime.UtcNow;
                var folder = await RemoteDisk.GetFolderInfoAsync(folderId);
                var timeItTook = DateTime.UtcNow.Subtract(dtNow);
                // Each subfolder is reported with the request id of the folder that listed it, and
                // a folder with no subfolders reports an empty array.
                _crawlDriver.ReportSearchResults(new CrawlDriverReportResults
                {
                    Duration = timeItTook,
                    Folders = folder.Folders?.Select(f => new CrawlFolderResultModel
                    {
                        Folder = new FolderMoniker
                        {
                            FullPath = "\\\\" + RemoteDisk.ShareId + "\\" + f.Id
                        }, RequestId = folderRequest.RequestId
                    }).ToArray() ?? Array.Empty<CrawlFolderResultModel>()
                });
                if (folder.Files is not null)
                    files.AddRange(folder.Files);
            }

            // HasMore and NextAnchor are read only after every folder in this batch has been
            // reported to the driver.
            return new RemoteFileChangesInfo {BatchChanges = files.ToArray(), HasMore = !_crawlDriver.StateHandler.HasCompleted(), NextAnchor = _crawlDriver.StateHandler.Serialize(),};
        }
    }
}

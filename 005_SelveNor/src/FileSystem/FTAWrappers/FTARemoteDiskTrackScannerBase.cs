/*
 * Base for remote-disk change scanners: it holds one RemoteDiskParser and builds the lookups and
 * handler creation of ITrackRemoteDiskChanges on it, leaving only GetChangesSinceAsync to
 * subclasses. Download and upload handlers are both FTARemoteDiskFileHelper instances bound to the
 * same parser. Parent chains are rebuilt one folder request at a time, because each folder info
 * holds only its direct parent id.
 */
using SelveNor.Fta;

namespace SelveNor.FileSystem.FTAWrappers
{
    public abstract class FTARemoteDiskTrackScannerBase : ITrackRemoteDiskChanges
    {
        protected FTARemoteDiskTrackScannerBase(RemoteDiskParser disk)
        {
            this.remoteDisk = disk;
        }

        private RemoteDiskParser remoteDisk;

        public RemoteDiskParser RemoteDisk
        {
            // Reading the property while the field is null throws, so a scanner built with a null
            // parser fails on first use, not at construction.
            get => remoteDisk ?? throw new InvalidOperationException($"{nameof(RemoteDisk)} must be set  to a non-null value");
            set => remoteDisk = value;
        }

        public abstract Task<RemoteFileChangesInfo> GetChangesSinceAsync(string anchor);

        public IRemoteDiskAPI RemoteDiskAPI => RemoteDisk;

        public async Task<RemoteFileInfo> FindLocalCopyAsync(RemoteFileInfo remoteInfo)
        {
            var localFileInfo = await RemoteDisk.GetFileInfoAsync(remoteInfo.FolderId, remoteInfo.Id);
            return localFileInfo;
        }

        public async Task<RemoteFolderInfo[]> GetParentFolderChainAsync(string folderId)
        {
            // Calculate the chain of parents by repeatedly calling the API (the folderInfo API returns single-level instance)
            var chain = new List<RemoteFolderInfo>();
            // The visited set ends the walk if parent links loop back; ordinal comparison treats
            // ids that differ only in case as different folders.
            var visits = new HashSet<string>(StringComparer.Ordinal);
            var id = folderId;
            while (!string.IsNullOrEmpty(id) && visits.Add(id))
            {
                var folderInfo = await RemoteDisk.GetFolderInfoAsync(id);
                // A folder the API cannot find ends the chain early, and the folders gathered so
                // far are still returned.
                if (folderInfo is null)
                    break;
                // Inserting at the front orders the result from the root down, e.g. starting at C
                // whose parent is B whose parent is A yields [A, B, C].
                chain.Insert(0, folderInfo);
                id = folderInfo.ParentFolderId;
            }

            return chain.ToArray();
        }

        public Task<IRemoteFileHandler> StartDownloadAsync(RemoteFileInfo fileInfo)
        {
            return Task.FromResult<IRemoteFileHandler>(new FTARemoteDiskFileHelper(RemoteDisk, fileInfo));
        }

        public Task<IRemoteFileHandler> StartUploadAsync(RemoteFileInfo fileInfo)
        {
            return Task.FromResult<IRemoteFileHandler>(new FTARemoteDiskFileHelper(RemoteDisk, fileInfo));
        }
    }
}

/*
 * Adapts one remote file to IRemoteFileHandler by passing reads and writes to the RemoteDiskParser
 * it was built with. Each call uses the folder id, id and name held in the RemoteFileInfo given at
 * construction.
 */
using System.IO;
using SelveNor.Fta;

using ArgumentException = System.ArgumentException;

namespace SelveNor.FileSystem.FTAWrappers
{
    public class FTARemoteDiskFileHelper : IRemoteFileHandler
    {
        private readonly RemoteDiskParser _disk;
        private readonly RemoteFileInfo _fileInfo;

        public FTARemoteDiskFileHelper(RemoteDiskParser disk, RemoteFileInfo fileInfo)
        {
            _disk = disk;
            _fileInfo = fileInfo;
        }

        public RemoteFileInfo FileInfo => _fileInfo;

        public Task ReadFromRemoteAsync(long filePosition, Func<Stream, Task> saveLocalAction)
        {
            // Only whole-file downloads are supported, so a nonzero start position throws before
            // any request is made.
            if (filePosition != 0L)
                throw new ArgumentException("Can only start with 0 position", nameof(filePosition));

            return _disk.DownloadFileAsync(_fileInfo.FolderId, _fileInfo.Id, _fileInfo.Moniker.Name, saveLocalAction);
        }


        public Task<RemoteFileInfo> WriteToRemoteAsync(UploadChunkInfo uploadChunkInfo, Stream localStream)
        {
            // The upload is addressed by folder id and name, not by file id, and the chunk number
            // and count come straight from the caller.
            return _disk.UploadAsync(_fileInfo.FolderId, _fileInfo.Moniker.Name, localStream, uploadChunkInfo.ChunkNumber, uploadChunkInfo.ChunksCount);
        }
    }
}

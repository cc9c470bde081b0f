using System;
using System.IO;
using System.Threading.Tasks;

namespace SelveNor.FileSystem
{
    /// <summary>
    /// RemoteFileHandle incapsulate low level operations of Download/Upload requests.
    /// </summary>
    public interface IRemoteFileHandler
    {
        /// <summary>
        /// Information about file on remote server
        /// </summary>
        RemoteFileInfo FileInfo
        {
            // The remote file this handler reads from or writes to.
            get;
        }

        /// <summary>
        /// Read file from remote service into some stream
        /// </summary>
        /// <param name="filePosition">Start position in remote file, from where to read</param>
        /// <param name="saveLocalTask">The callback, that will be called when data will be readed</param>
        /// <returns></returns>
        Task ReadFromRemoteAsync(long filePosition, Func<Stream, Task> saveLocalTask);

        /// <summary>
        /// Write file to remote server
        /// </summary>
        /// <param name="uploadChunkInfo"></param>
        /// <param name="localStream"></param>
        /// <returns></returns>
        Task<RemoteFileInfo> WriteToRemoteAsync(UploadChunkInfo uploadChunkInfo, Stream localStream);
    }
}

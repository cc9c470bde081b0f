using System.IO;
using System.Threading.Tasks;

namespace SelveNor.FileSystem
{
    /// <summary>
    /// Update file service.
    /// Provides a local file to save/load from stream.
    /// Exclusive locks the file when saved.
    /// </summary>
    public interface IUpdateFileWorker : System.IDisposable
    {
        /// <summary>
        /// Asynchronous detect operation how and on what side it need to update.
        /// </summary>
        /// <returns></returns>
        Task<SyncAction> DetectSyncActionAsync(SyncMode syncMode);

        /// <summary>
        /// Set position of file stream to zero.
        /// </summary>
        Stream RewindFileStream();

        /// <summary>
        /// Open stream with offset to read local file, to send him to remote host.
        /// </summary>
        /// <returns></returns>
        Stream OpenStream(long offset, long maxLength);

        /// <summary>
        /// Unlock file for writing
        /// </summary>
        void ReleaseFileLock();
    }
}

/*
 * Gives access to one local file for comparison with remote copies: its size, a cached checksum
 * and read streams. One shared read stream is opened lazily and kept until ReleaseFileLock or
 * Dispose, which also disposes every stream handed out by OpenStream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SelveNor.Fta;

namespace SelveNor.FileSystem
{
    public sealed class LocalFileStreamInfo : IRemoteFileComparableInfo, IDisposable
    {
        private FileStream fileStream;

        #region IRemoteFileComparableInfo
        public Int64 Size => FileInfo.Length;
        #endregion

        public FileInfo FileInfo { get; private set; }

        public LocalFileStreamInfo(FileInfo info)
        {
            this.FileInfo = info;
        }

        public void ReleaseFileLock()
        {
            fileStream?.Dispose();
            fileStream = null;
            foreach (var s in clonedStreams.ToArray())
            {
                s.Dispose();
                clonedStreams.Remove(s);
            }
        }

        public void Dispose()
        {
            ReleaseFileLock();
        }

        private FileStream OpenSharedReadStream()
        {
            return new FileStream(FileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true);
        }

        /// <summary>
        /// Opened on first use with read sharing and async I/O; later calls reuse it.
        /// </summary>
        public FileStream FileStream => fileStream = fileStream ?? OpenSharedReadStream();

        private String calculatedCheckSum;

        private readonly List<LimitedReadStream> clonedStreams = new List<LimitedReadStream>();

        /// <summary>
        /// An open stream counts as existing even if FileInfo does not report the file.
        /// </summary>
        public Boolean LocalFileExists => fileStream != null || FileInfo.Exists;

        public Stream OpenStream(Int64 offset, Int64 maxLength)
        {
            var result = LimitedReadStream.Create(OpenSharedReadStream, offset, maxLength);
            clonedStreams.Add(result);
            return result;
        }

        /// <summary>
        /// Computed once from the shared stream after rewinding it; an empty result is not cached
        /// and is recomputed on the next call.
        /// </summary>
        public async Task<String> GetChecksumAsync()
        {
            if (String.IsNullOrEmpty(calculatedCheckSum))
            {
                FileStream.Position = 0;
                calculatedCheckSum = await GetCRCAsync(FileStream);
            }
            return calculatedCheckSum;
        }

        public static Task<String> GetCRCAsync(Stream stream)
        {
            return FtaUtils.GetCRCAsync(stream);
        }

        /// <summary>
        /// Returns true when both sizes are positive and differ; otherwise compares checksums
        /// ignoring case. Returns null when the first checksum is empty, so zero sizes alone decide
        /// nothing.
        /// </summary>
        public static async Task<Boolean?> DetectDifferentContentAsync(IRemoteFileComparableInfo info1, IRemoteFileComparableInfo info2)
        {
            if (info1.Size > 0 && info2.Size > 0 && info1.Size != info2.Size)
            {
                return true;
            }
            String checkSum = await info1.GetChecksumAsync();
            if (!String.IsNullOrEmpty(checkSum))
            {
                String checkSum2 = await info2.GetChecksumAsync();
                return !String.Equals(checkSum2, checkSum, StringComparison.OrdinalIgnoreCase);
            }
            return null;
        }
    }
}

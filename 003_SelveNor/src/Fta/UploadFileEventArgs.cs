namespace SelveNor.Fta
{
    /// <summary>
    /// Event arguments passed to upload file event
    /// </summary>
    [SerializablePortable]
    public class UploadFileEventArgs : EventArgs
    {
        /// <summary>
        /// Both values are fixed at construction. UploaderWorker keys its progress cache on
        /// FilePositionInfo.ChunkStart and FilePositionInfo.FilePath.
        /// </summary>
        private readonly FilePositionInfo _filePositionInfo;
        private readonly UploadStatistics _stats;

        /// <summary>
        /// Constructs the event arguments.
        /// </summary>
        /// <param name="info">File that's being uploaded and the positioning.</param>
        /// <param name="stats">Upload statistics.</param>
        public UploadFileEventArgs(FilePositionInfo info, UploadStatistics stats)
        {
            _filePositionInfo = info;
            _stats = stats;
        }

        /// <summary>
        /// Upload statistics.
        /// </summary>
        public UploadStatistics Statistics
        {
            get { return _stats; }
        }

        /// <summary>
        /// File that's being uploaded and read position.
        /// </summary>
        public FilePositionInfo FilePositionInfo
        {
            get { return _filePositionInfo; }
        }
    }
}

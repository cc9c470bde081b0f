namespace SelveNor.FileSystem
{
    /// <summary>
    /// Struct to avoid splitting parameters too much.
    /// </summary>
    public struct UploadChunkInfo
    {
        public long ChunkSize { get; set; }
        public int ChunkNumber { get; set; }
        public int ChunksCount { get; set; }
        
        /// <summary>
        /// False when either size or count is zero, meaning the upload is not chunked.
        /// </summary>
        public bool HasValue => ChunkSize > 0 && ChunksCount > 0;
    }
}

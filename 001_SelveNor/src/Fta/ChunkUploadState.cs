namespace SelveNor.Fta
{
    /// <summary>
    /// Describes chunk upload status
    /// </summary>
    public enum ChunkUploadState
    {
        /// <summary>
        /// Not yet uploaded
        /// </summary>
        NotUploaded = 0,

        /// <summary>
        /// Uploading pending
        /// </summary>
        Uploading = 1,

        /// <summary>
        /// Uploaded
        /// </summary>
        Uploaded = 2,
        // Names the other parts use for these values
        Success = Uploaded,
    }
}

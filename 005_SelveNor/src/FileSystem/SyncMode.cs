namespace SelveNor.FileSystem
{
    /// <summary>
    /// File sync mode
    /// </summary>
    public enum SyncMode
    {
        /// <summary>
        /// Upload and download files
        /// </summary>
        BiDirectional = 1,

        /// <summary>
        /// Download files
        /// </summary>
        Download,

        /// <summary>
        /// Upload files
        /// </summary>
        Upload
    }
}

namespace SelveNor.FileSystem
{
    /// <summary>
    /// Possible synchronization actions
    /// </summary>
    public enum SyncAction
    {
        /// <summary>
        /// Do nothing.
        /// </summary>
        None,

        /// <summary>
        /// Replace file locally
        /// </summary>
        Download,

        /// <summary>
        /// Replace file on server
        /// </summary>
        Upload,

        /// <summary>
        /// Delete file locally - already deleted on server
        /// </summary>
        DeleteLocal,

        /// <summary>
        /// Delete file on server - recover file on local system
        /// </summary>
        DeleteRemote,

        /// <summary>
        /// Save local copy, and replace with server version
        /// </summary>
        ConflictedVersions
    }
}

namespace SelveNor.FileSystem
{
    /// <summary>
    /// The remote disk log types
    /// </summary>
    /// <remarks>
    /// The object model reflects the Type column in the SelveNor
    /// log. This is a numeric column mapping to model-level constants. The type has
    /// been renumbered to comply with .NET best-practices and moved one number up
    /// (Share=1 instead of 0 etc.) so that a possible Unknown=0 entity can be
    /// added for flexible mapping practices.
    /// </remarks>
    public enum RemoteDiskLogType
    {
        /// <summary>
        /// Indicates that the entry type is unknown
        /// </summary>
        Unknown,

        /// <summary>
        /// Indicates that the entry represents a share object
        /// </summary>
        Share,

        /// <summary>
        /// Indicates that the entry represents project
        /// </summary>
        Group,

        /// <summary>
        /// Indicates that the entry represents a directory object
        /// </summary>
        Folder,

        /// <summary>
        /// Indicates that the entry represents a file object
        /// </summary>
        File
    }
}

namespace SelveNor.FileSystem
{
    /// <summary>
    /// The remote disk log actions
    /// </summary>
    /// <remarks>
    /// The object model reflects the Action column in the SelveNor
    /// log. This is a numeric column mapping to model-level constants. The type has
    /// been renumbered to comply with .NET best-practices and moved one number up
    /// (Created=1 instead of 0 etc.) so that a possible Unknown=0 entity can be
    /// added for flexible mapping practices.
    /// </remarks>
    public enum RemoteDiskLogAction
    {
        /// <summary>
        /// Indicates that the action type is unknown for the current version of the implementation
        /// </summary>
        Unknown,
        /// <summary>
        /// Indicates that an entity has been created
        /// </summary>
        Created,

        /// <summary>
        /// Indicates that an entity has been updated
        /// </summary>
        Updated,

        /// <summary>
        /// Indicates that a file have been uploaded
        /// </summary>
        Uploaded,

        /// <summary>
        /// Indicates that a file have been downloaded
        /// </summary>
        Downloaded,

        /// <summary>
        /// Indicates that a file have been viewed
        /// </summary>
        Viewed,

        /// <summary>
        /// Indicates that an entity have been renamed
        /// </summary>
        Rename,

        /// <summary>
        /// Indicates that an entity have been renamed
        /// </summary>
        Renamed = Rename,

        /// <summary>
        /// Indicates that an entity have been added to a grouping of the same kind
        /// </summary>
        Added,

        /// <summary>
        /// Indicates that an entity have been moved to a new folder
        /// </summary>
        Moved,

        /// <summary>
        /// Indicates that an entity have been deleted
        /// </summary>
        Deleted,

        /// <summary>
        /// Indicates that an entity have been moved to the trash
        /// </summary>
        Trashed,

        /// <summary>
        /// Indicates that an entity have been permenantly deleted
        /// </summary>
        Destroyed,

        /// <summary>
        /// Indicates that an entity have been permenantly deleted
        /// Also accounts for erroneously being named Destroyd(sic) in the API
        /// </summary>
        Destroyd = Destroyed
    }
}

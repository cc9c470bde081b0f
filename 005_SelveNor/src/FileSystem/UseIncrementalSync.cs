namespace SelveNor.FileSystem
{
    /// <summary>
    /// Specify how to use incremental file updates when possible
    /// </summary>
    /// <remarks>Used only for upload.</remarks>
    public enum UseIncrementalSync
    {
        /// <summary>
        /// Do not use feature, upload full file.
        /// </summary>
        NoIncremental,

        /// <summary>
        /// Use only if server supports this feature.
        /// </summary>
        UseIncremental,
        
        /// <summary>
        /// Use incremental features only.
        /// </summary>
        OnlyIncremental
    }
}

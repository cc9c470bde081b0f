namespace SelveNor.FileSystem
{
    /// <summary>
    /// Marks object, that have FolderPath property
    /// </summary>
    public interface ISyncLocalObject
    {
        /// <summary>
        /// Folder path on local filesystem
        /// </summary>
        string FolderPath
        {
            // The folder path on the local file system.
            get;
        }
    }
}

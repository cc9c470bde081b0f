namespace SelveNor.FileSystem
{
    /// <summary>
    /// Allow to make an abstract from local system
    /// </summary>
    public interface ILocalFilesInfoContainer : IRemoteFolderInfoContainer
    {
        /// <summary>
        /// Array of confirmed subdolders
        /// </summary>
        LocalFileInfo[] Files
        {
            // The local files tracked for this folder.
            get;
        }
    }
}

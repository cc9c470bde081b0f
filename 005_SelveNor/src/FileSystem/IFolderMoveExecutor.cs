namespace SelveNor.FileSystem
{
    /// <summary>
    /// Move operation actions
    /// </summary>
    public interface IFolderMoveExecutor
    {
        /// <summary>
        /// New folder path
        /// </summary>
        string FullPath
        {
            // The folder's path after Execute runs.
            get;
        }

        /// <summary>
        /// Execute move operation
        /// </summary>
        void Execute();
    }
}

namespace SelveNor.FileSystem
{
    /// <summary>
    /// Allow to read remote confirmed subfolders and remote folder information
    /// </summary>
    public interface IRemoteFolderInfoContainer
    {
        /// <summary>
        /// Contains information about the remote folder
        /// </summary>
        RemoteFolderInfo RemoteFolderInfo
        {
            get;
            // Settable so updated remote info can be stored back through
            // ILocalFolderInfoProvider.Save.
            set;
        }

        /// <summary>
        /// Array of confirmed subdolders
        /// </summary>
        RemoteMoniker[] ConfirmedSubfolders
        {
            // Subfolders already confirmed remotely.
            get;
        }

        /// <summary>
        /// Remove from list of certified subfolders subfolder
        /// </summary>
        /// <param name="remoteMoniker">Subfolder to remove</param>
        /// <returns></returns>
        bool RemoveConfirmedSubfolder(RemoteMoniker remoteMoniker);

        /// <summary>
        /// Check is subfolder already confirmed
        /// </summary>
        /// <param name="remoteMoniker"></param>
        /// <returns></returns>
        bool HasConfirmedSubfolder(RemoteMoniker remoteMoniker);
    }
}

namespace SelveNor.FileSystem
{
    /// <summary>
    /// Interface for storing objects in secured storage
    /// </summary>
    public interface ILocalStorage
    {
        /// <summary>
        /// Read remote folder info from storage
        /// </summary>
        /// <returns></returns>
        RemoteStorageInfo[] ReadStorageInfo();

        /// <summary>
        /// Save remote folder info
        /// </summary>
        /// <param name="value"></param>
        void Save(RemoteStorageInfo value);

        /// <summary>
        /// Delete remote folder info
        /// </summary>
        void Delete(RemoteStorageInfo value);
    }
}

using System;

namespace SelveNor.FileSystem
{
    /// <summary>
    /// Manage synchronization between user services and sync service
    /// </summary>
    public interface ILockHolder
    {
        /// <summary>
        /// Lock by key
        /// </summary>
        IDisposable Lock(string key);
    }
}

/*
 * Opens shared data at a root path and returns folders within it.
 */
using System;

namespace SelveNor.Settings
{
    public interface ISharedDataProvider : IDisposable
    {
        void Open(string rootPath);
        ISharedFolder GetFolder(string folderPath);
    }
}

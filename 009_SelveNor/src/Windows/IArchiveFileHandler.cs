/*
 * Disposable archive writer: create it at a path, add source files, then save.
 */
using System;

namespace SelveNor.Windows
{
    public interface IArchiveFileHandler : IDisposable
    {
        void Create(string filePath);

        void AddFile(string sourcePath);

        void Save();
    }
}

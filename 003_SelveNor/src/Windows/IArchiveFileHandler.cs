using System;

namespace SelveNor.Windows
{
    /// <summary>
    /// Utility interface to use different engines for the archive creation (e.g. SevenZipSharp.dll or 7-Zip.exe).
    /// </summary>
    public interface IArchiveFileHandler : IDisposable
    {
        /// <summary>
        /// This function creates empty archive.
        /// </summary>
        /// <param name="filePath">Archive name.</param>
        void Create(string filePath);

        /// <summary>
        /// This method add existing file to archive.
        /// </summary>
        /// <param name="sourcePath">File path</param>
        void AddFile(string sourcePath);

        /// <summary>
        /// This method saves archive.
        /// </summary>
        void Save();
    }
}

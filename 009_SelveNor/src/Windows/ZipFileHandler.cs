/*
 * Builds a new zip archive. Create opens it at a path, AddFile copies files into it, and Dispose
 * closes it, which writes the archive out.
 */
using System;
using System.IO;
using System.IO.Compression;


namespace SelveNor.Windows
{
    public class ZipFileHandler : IArchiveFileHandler, IDisposable
    {

        private ZipArchive archive;

        public void Create(string filePath)
        {
            // Each instance holds at most one open archive, so Create called twice without Dispose
            // throws.
            if (archive != null)
            {
                throw new InvalidOperationException();
            }
            archive = ZipFile.Open(filePath, ZipArchiveMode.Create);
        }
        public void AddFile(string sourcePath)
        {
            // Entries use only the file name, so Create must run first.
            archive.CreateEntryFromFile(sourcePath, Path.GetFileName(sourcePath));
        }

        public void Save()
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                archive?.Dispose();
                // Clearing the field lets Create open a new archive after Dispose.
                archive = null;
            }
        }
    }
}

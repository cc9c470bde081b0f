/*
 * Writes a new zip archive: Create opens it at a path, AddFile stores each file at the archive
 * root under its bare file name, and Dispose closes the archive, which is when ZipArchive in
 * Create mode finishes writing the zip.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace SelveNor.Windows
{
    public class ZipFileHandler:IArchiveFileHandler, IDisposable
    {
        private ZipArchive archive;

        public void Create(string filePath)
        {
            // One archive at a time: a second Create throws until Dispose clears the field.
            if (archive != null)
            {
                throw new InvalidOperationException();
            }
            this.archive = ZipFile.Open(
                filePath, 
                ZipArchiveMode.Create
                );
        }

        public void AddFile(string sourcePath)
        {
            // Only the file name is kept, so two sources with the same name in different folders
            // become two entries with the same name.
            archive.CreateEntryFromFile(sourcePath,Path.GetFileName(sourcePath));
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
                archive = null;
            }
        }
    }
}

using System;
using System.IO;

namespace SelveNor.FileSystem
{
    /// <summary>
    /// The file writer.
    /// </summary>
    /// <remarks>
    /// Write changes to the file system.
    /// </remarks>
    public interface IFileWriter : IDisposable
    {
        /// <summary>
        /// Create a stream for update file from remote servers
        /// </summary>
        /// <param name="useAsync"></param>
        Stream Create(bool useAsync);

        /// <summary>
        /// Confirm all changes
        /// </summary>
        /// <param name="makeBackup">Save a backup of the previous version of the file</param>
        /// <param name="unhide">Make file visible when stream is closed</param>
        void Confirm(bool makeBackup, bool unhide);
    }
}

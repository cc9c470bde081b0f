/*
 * Represents a shared data folder: reports whether it exists and its full name, opens file
 * streams, maps file names to local paths and lists files by name and extension.
 */
using System.Collections.Generic;
using System.IO;

namespace SelveNor.Settings
{
    public interface ISharedFolder
    {
        Stream Open(string fileName);
        bool Exists { get; }
        string FullName { get; }
        IEnumerable<string> EnumerateFiles(string fileName, string extension);
        IEnumerable<string> EnumerateFilesWithSubExtensions(string fileName, string extension);
        string GetLocalPath(string fileName);
    }
}

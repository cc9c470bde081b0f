using System.Collections.Generic;
using System.IO;

namespace SelveNor.Fta
{
    ///<summary>
    ///describes local directory
    ///</summary>
    public interface IDirectoryFileInfo
    {
        bool Exists { get; }

        IEnumerable<ILocalFileInfo> GetFiles();

        /// <summary>
        /// maxFiles limits how many files are returned when scanning.
        /// </summary>
        IEnumerable<ILocalFileInfo> GetFiles(bool recurseFolders, int maxFiles);
    }

    ///<summary>
    ///describes local file
    ///</summary>
    public interface ILocalFileInfo
    {
        /// <summary>
        /// Selects the server-side attachment that matches this local file, from the given
        /// candidates.
        /// </summary>
        UploadedAttachmentInfo PickAttachment(IEnumerable<UploadedAttachmentInfo> source);

        Stream OpenRead();

        /// <summary>
        /// Creates a new file for writing, such as a download target.
        /// </summary>
        Stream CreateNew();

        bool Exists { get; }

        long Length { get; }

        string FileName { get; }

        string FilePath { get; }

        /// <summary>
        /// Extension of the file, used for MIME lookup.
        /// </summary>
        string FileExtension { get; }
    }

    ///<summary>
    ///describes service that provides access to local files and directories
    ///</summary>
    public interface ILocalFileProvider
    {
        ILocalFileInfo GetFile(string sourceFilePath);

        IDirectoryFileInfo GetDirectory(string sourceDirectoryPath);
    }
}

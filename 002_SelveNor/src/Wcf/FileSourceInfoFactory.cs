using SelveNor.Fta;
using System;
using System.Collections.Generic;

namespace SelveNor.Wcf
{
    /// <summary>
    /// Factory for creating <see cref="FileSourceInfo" /> values.
    /// </summary>
    public class FileSourceInfoFactory
    {
        readonly ILocalFileProvider _fileProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileSourceInfoFactory"/> class.
        /// </summary>
        /// <param name="fileProvider">The file provider.</param>
        public FileSourceInfoFactory(ILocalFileProvider fileProvider)
        {
            _fileProvider = fileProvider;
        }

        /// <summary>
        /// Builds a collection of <see cref="FileSourceInfo"/> from a collection of file paths.
        /// </summary>
        /// <param name="filePaths">The file or directory paths.</param>
        /// <returns>The file sources of the existing files.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="filePaths"/> is <c>null</c></exception>
        public IEnumerable<FileSourceInfo> FromFilePaths(IEnumerable<string> filePaths)
        {
            // Being an iterator, this check runs only when enumeration starts, not when
            // FromFilePaths is called.
            if (filePaths == null)
            {
                throw new ArgumentNullException("filePaths");
            }
            foreach (string filePath in filePaths)
            {
                // A path is tried as a directory first, so an existing directory is expanded into
                // the files GetFiles returns and never treated as a file.
                IDirectoryFileInfo directory = _fileProvider.GetDirectory(filePath);
                if (directory.Exists)
                {
                    // Send all subfiles
                    foreach (ILocalFileInfo file in directory.GetFiles())
                    {
                        yield return FromFile(file);
                    }
                    continue;
                }

                // Send only file
                ILocalFileInfo fileInfo = _fileProvider.GetFile(filePath);
                // Paths that are neither an existing directory nor an existing file are skipped
                // silently; duplicate paths are not removed.
                if (fileInfo.Exists)
                {
                    yield return FromFile(fileInfo);
                }
            }
        }

        /// <summary>
        /// Creates a file source from a local file.
        /// </summary>
        /// <param name="file">The file.</param>
        static FileSourceInfo FromFile(ILocalFileInfo file)
        {
            return new FileSourceInfo(file);
        }
    }
}

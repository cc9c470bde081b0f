using System;
using SelveNor.Fta;
using System.Runtime.Serialization;

namespace SelveNor.Wcf
{
    /// <summary>
    /// Describes one file to upload. The length and alias are read once when it is built, so a file
    /// that changes later keeps the old values until they are read again.
    /// </summary>
    [DataContract]
    public class FileSourceInfo
    {
        private Guid? _elementId;
        private string _filePath;
        private ILocalFileInfo localFileInfo;

        private long _fileLength;
        private string _alias;

        /// <summary>
        /// Looks up the file through the local file provider and carries no element id.
        /// </summary>
        public FileSourceInfo(string path)
            : this(path, null)
        { }

        public FileSourceInfo(string path, Guid? id)
            : this(GetFileInfo(path), path, id)
        { }

        public FileSourceInfo(ILocalFileInfo fileInfo)
            : this(fileInfo, null)
        { }

        /// <summary>
        /// The file an upload status describes, under its element id and file name (the add-in sends these).
        /// </summary>
        public FileSourceInfo(SelveNor.Uploads.UploadStatusFile file)
            : this(file.SourcePath, file.ElementId)
        {
            _alias = file.FileName;
        }

        internal FileSourceInfo(ILocalFileInfo fileInfo, Guid? id)
            : this(fileInfo, fileInfo.FilePath, id)
        { }

        /// <summary>
        /// When fileInfo is null, the path is used to look up the file. The alias starts as the
        /// file name and the length is read right away.
        /// </summary>
        internal FileSourceInfo(ILocalFileInfo fileInfo, string path, Guid? id)
        {
            _filePath = path;
            _elementId = id;
            this.localFileInfo = fileInfo ?? GetFileInfo(path);

            _alias = localFileInfo.FileName;
            ReadFileLength();
        }

        /// <summary>
        /// A read that fails with an IOException stores -1, so FileLength reads the file again on
        /// its next access.
        /// </summary>
        private void ReadFileLength()
        {
            try
            {
                _fileLength = this.FileInfo.Length;
            }
            catch (System.IO.IOException)
            {
                // Read error, possibly locked by another process
                _fileLength = -1;
            }
        }

        /// <summary>
        /// Gets or sets the element id.
        /// </summary>
        [DataMember]
        public Guid? ElementId
        {
            get { return _elementId; }
            set { _elementId = value; }
        }

        /// <summary>
        /// Gets or sets the file path.
        /// </summary>
        [DataMember]
        public string FilePath
        {
            get { return _filePath; }
            // Setting the path drops the cached file info, so FileInfo looks up the new path the
            // next time it is used.
            set { _filePath = value; localFileInfo = null; }
        }

        private static ILocalFileInfo GetFileInfo(string filePath)
        {
            Fta.ILocalFileProvider localFileProvider = ClassFactory.Instance.CreatePolicy<Fta.ILocalFileProvider>();
            var fileInfo = localFileProvider.GetFile(filePath);
            return fileInfo;
        }

        /// <summary>
        /// The file info is created lazily from FilePath and kept for later reads.
        /// </summary>
        private ILocalFileInfo FileInfo
        {
            get
            {
                return localFileInfo = localFileInfo ?? GetFileInfo(FilePath);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this file is known to be a temporary file created by the Outlook plugin.
        /// This affects upload error reporting. 
        /// If this is false but the file name doesn't match any known temporary file patterns we raise errors and stop the upload,
        /// if it is true we silently replace temporary file with a dummy text file.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this file is known temp file; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool IsKnownTempFile { get; set; }

        /// <summary>
        /// Gets or sets the length of the file in bytes
        /// </summary>
        [DataMember]
        public long FileLength
        {
            get
            {
                // A value of zero or less, including the -1 error marker, makes the getter read
                // the file again. An empty file is therefore read again on every access.
                if (_fileLength <= 0)
                {
                    ReadFileLength();
                }

                return _fileLength;
            }
            set { _fileLength = value; }
        }

        /// <summary>
        /// Gets or sets the alias of the file
        /// </summary>
        [DataMember]
        public string Alias
        {
            get
            {
                // An empty or null alias falls back to the file name of the current path.
                if (String.IsNullOrEmpty(_alias))
                {
                    return (FileInfo.FileName);
                }
                else
                {
                    return (_alias);
                }
            }
            set { _alias = value; }
        }
    }
}

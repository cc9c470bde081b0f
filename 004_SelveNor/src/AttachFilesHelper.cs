using System.IO;
using System.Linq;
using SelveNor.ActiveItemProcessing;
using SelveNor.ItemContainers;

namespace SelveNor
{
    /// <summary>
    /// Logic handling the attachment of files to an item.
    /// </summary>
    class AttachFilesHelper
    {
        /// <summary>
        /// Gets or sets the list of source file paths.
        /// </summary>
        public string[] SourceFilePaths { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance has files.
        /// </summary>
        public bool HasFiles
        {
            get { return SourceFilePaths != null && SourceFilePaths.Length > 0; }
        }

        /// <summary>
        /// Gets or sets the main logic.
        /// </summary>
        public MainLogic MainLogic { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to use direct uploads.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if direct uploads are used; otherwise, <c>false</c>.
        /// </value>
        public bool UseDirectUploads { get; set; }

        /// <summary>
        /// Run the attachment of files to the passed email item.
        /// </summary>
        /// <param name="outlookItem">The Outlook item to attach the files to.</param>
        /// <returns></returns>
        public bool RunAttachFiles(IOutlookItemWrapper outlookItem)
        {
            // SourceFilePaths must not be null here, since Select throws ArgumentNullException on
            // a null source; check HasFiles first. Each FileInfo is only created when the
            // processor enumerates the sequence.
            return ActiveItemAttachmentProcessor.Create(MainLogic).UploadFiles(outlookItem,
                SourceFilePaths.Select(f => new FileSourceAttachment(new FileInfo(f))),
                UseDirectUploads);
        }
    }
}

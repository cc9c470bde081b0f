using System.Collections.Generic;
using System.IO;
using System.Linq;
using SelveNor.ItemContainers;
using SelveNor.Wcf;
using SelveNor.Windows;

namespace SelveNor
{
    /// <summary>
    /// Secures attachments of an item: each one's data is copied to a temp file of its own, a secure placeholder
    /// is put on the item for it and the agent uploads the copy (UploadFileProcessor.RunSecureAttach). Files the
    /// policy keeps from a secure upload (blocked extension, empty) are left as they are.
    /// </summary>
    internal class UploadAttachmentsHelper
    {
        private static readonly TempFolderWorker tempFolder = new TempFolderWorker("UploadAttachments");

        private readonly IOutlookItemWrapper _itemWrapper;
        private readonly UploadFileProcessor _uploadFileProcessor;

        public UploadAttachmentsHelper(IOutlookItemWrapper itemWrapper, UploadFileProcessor uploadFileProcessor)
        {
            _itemWrapper = itemWrapper;
            _uploadFileProcessor = uploadFileProcessor;
        }

        /// <summary>
        /// Returns the attachments that were secured, each with the file source handed to the agent. With
        /// allowDelete the original attachments of those are removed from the item.
        /// </summary>
        public IEnumerable<KeyValuePair<FileSourceInfo, OutlookAttachmentData>> Upload(IEnumerable<OutlookAttachmentData> attachments, bool allowDelete)
        {
            var sources = new Dictionary<FileSourceInfo, OutlookAttachmentData>();
            foreach (var attachment in attachments.ToArray())
            {
                var filePath = Utils.ExecuteAndLogError(() => CopyToTempFile(attachment));
                if (filePath == null)
                {
                    continue;
                }
                var source = new FileSourceInfo(filePath)
                {
                    Alias = attachment.GetName(),
                    IsKnownTempFile = attachment.Attachment != null || string.IsNullOrEmpty(attachment.DataSource.FilePath),
                };
                sources.Add(source, attachment);
            }

            if (sources.Count == 0)
            {
                return new KeyValuePair<FileSourceInfo, OutlookAttachmentData>[0];
            }

            var secured = _uploadFileProcessor.RunSecureAttach(_itemWrapper, sources.Keys.ToArray(), false)
                .Where(sources.ContainsKey)
                .Select(s => new KeyValuePair<FileSourceInfo, OutlookAttachmentData>(s, sources[s]))
                .ToArray();

            if (allowDelete)
            {
                foreach (var pair in secured)
                {
                    pair.Value.Attachment?.Delete();
                }
            }

            return secured;
        }

        public void UploadAndDelete(OutlookAttachmentData[] attachments)
        {
            Upload(attachments, true);
        }

        /// <summary>
        /// A file that is not an attachment and has a path is used where it is; anything else is copied.
        /// </summary>
        private static string CopyToTempFile(OutlookAttachmentData attachment)
        {
            var source = attachment.DataSource;
            if (attachment.Attachment == null && !string.IsNullOrEmpty(source.FilePath))
            {
                return source.FilePath;
            }

            var tempFile = tempFolder.GetFile(attachment.GetName());
            tempFile.CreateFolder();
            var path = tempFile.File.FullName;
            if (attachment.Attachment != null)
            {
                source.SaveAsFile(path);
            }
            else if (source.Stream != null)
            {
                using (var stream = tempFile.CreateFile())
                {
                    source.Stream.CopyTo(stream);
                }
            }
            else
            {
                return null;
            }

            return path;
        }
    }
}

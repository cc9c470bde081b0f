/*
 * Wraps an Outlook attachment COM object, holds its lazily created upload status and can delete
 * the attachment.
 */
using Microsoft.Office.Interop.Outlook;
using SelveNor.Uploads;

namespace SelveNor
{
    namespace ItemContainers
    {
        internal class SecureAttachmentContainerAttachment : ComItemWrapper<Attachment>, ISecureAttachmentContainer
        {
            public SecureAttachmentContainerAttachment(Attachment attachment) : base(attachment)
            {
            }

            /// <summary>
            /// Becomes true once a status is assigned or the UploadStatus getter has run, because
            /// the getter creates an empty status on first access.
            /// </summary>
            internal bool HasUploadStatus => uploadStatus != null;

            private UploadStatusFile uploadStatus;

            public UploadStatusFile UploadStatus
            {
                get => uploadStatus ?? (uploadStatus = new UploadStatusFile());
                set => uploadStatus = value;
            }

            public void Delete()
            {
                ComItem.Delete();
            }
        }
    }
}

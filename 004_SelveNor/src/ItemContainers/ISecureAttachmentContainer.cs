/*
 * Gives read and write access to an upload status, and can delete itself.
 */
using SelveNor.Uploads;

namespace SelveNor.ItemContainers
{
    interface ISecureAttachmentContainer
    {
        UploadStatusFile UploadStatus { get; set; }

        void Delete();
    }
}

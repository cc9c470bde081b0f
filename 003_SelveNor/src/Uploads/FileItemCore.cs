/*
 * Describes a file being uploaded by forwarding its error text, attachment id, start and finish
 * times and byte counts to one UploadStatusFile object. That object is created with the item, so
 * these properties and UploadStatus always read and write the same values.
 */
using System;

namespace SelveNor.Uploads
{
    /// <summary>
    /// Represents core information about a file item being uploaded 
    /// </summary>
    public class FileItemCore
    {
        public string ErrorMessage
        {
            get { return this.UploadStatus.Error; }
            set { this.UploadStatus.Error = value; }
        }

        public string AttachmentId
        {
            get { return this.UploadStatus.AttachmentId; }
            set { this.UploadStatus.AttachmentId = value; }
        }
        public DateTime? UploadStarted
        {
            get { return this.UploadStatus.UploadStarted; }
            set { this.UploadStatus.UploadStarted = value; }
        }
        public DateTime? UploadFinished
        {
            get { return this.UploadStatus.UploadFinished; }
            set { this.UploadStatus.UploadFinished = value; }
        }
        public long BytesTotal
        {
            get { return this.UploadStatus.BytesTotal; }
            set { this.UploadStatus.BytesTotal = value; }
        }
        public long BytesUploaded
        {
            get { return this.UploadStatus.BytesUploaded; }
            set { this.UploadStatus.BytesUploaded = value; }
        }
        /// <summary>
        /// Get-only: callers may change the status object's fields but cannot swap the object, so
        /// every holder of this reference sees later changes made through the wrapper.
        /// </summary>
        public UploadStatusFile UploadStatus { get; } = new UploadStatusFile ();
    }
}

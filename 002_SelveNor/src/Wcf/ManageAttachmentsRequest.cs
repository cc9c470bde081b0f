/*
 * Contracts for managing attachments. The request lists files to resend, secured and unsecured
 * attachments, the parent window, the request source and the initial upload state. The response
 * returns the attachments to remove or upload, plus flags for cancelling or uploading all. The two
 * structs default to null arrays and strings and a zero length.
 */
using System;
using SelveNor.Uploads;
using System.Runtime.Serialization;

namespace SelveNor.Wcf
{
    [DataContract]
    public class ManageAttachmentsRequest
    {
        [DataMember]
        public NativeWindowInfo ParentWindow { get; set; }

        [DataMember]
        public ResendFileInfo[] Resend { get; set; }

        /// <summary>
        /// Secured entries use FileSourceInfo, which can resolve file length and alias from the
        /// local file. Unsecured entries are plain AttachmentSourceInfo values with fixed fields.
        /// </summary>
        [DataMember]
        public FileSourceInfo[] SecuredAttachments { get; set; }

        [DataMember]
        public AttachmentSourceInfo[] UnsecuredAttachments { get; set; }

        [DataMember]
        public AttachmentRequestSource RequestSource { get; set; }

        [DataMember]
        public InitialUploadState InitialUploadState { get; set; }

        [DataMember]
        public bool ShowSettings { get; set; }
    }

    [DataContract]
    public class ManageAttachmentsResponse
    {
        [DataMember]
        public AttachmentSourceInfo[] RemoveAttachments { get; set; }

        [DataMember]
        public AttachmentSourceInfo[] UploadAttachments { get; set; }

        [DataMember]
        public bool CancelAction { get; set; }

        [DataMember]
        public bool UploadAll { get; set; }
    }

    [DataContract]
    public struct RemoveAttachmentsRequest
    {
        [DataMember]
        public Guid[] SessionIds { get; set; }

        /// <summary>
        /// Session, element and attachment ids are separate arrays, and nothing here pairs them by
        /// index.
        /// </summary>
        [DataMember]
        public Guid[] ElementIds { get; set; }

        [DataMember]
        public string[] AttachmentIds { get; set; }
    }

    [DataContract]
    public struct AttachmentSourceInfo
    {
        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public string ComId { get; set; }

        [DataMember]
        public string AttachmentId { get; set; }

        [DataMember]
        public string SourcePath { get; set; }

        [DataMember]
        public long FileLength { get; set; }
    }
}

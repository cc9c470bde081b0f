/*
 * Status of one upload session: bytes queued before upload, overall status, batch error, optional
 * footnote and per-file statuses.
 */
using System;
using System.Runtime.Serialization;
using SelveNor.Uploads;

namespace SelveNor.Wcf
{
    [DataContract]
    public struct UploadStatusSession
    {
        [DataMember]
        public Guid SessionId { get; set; }

        [DataMember]
        public long BytesQueuedBeforeUpload { get; set; }

        [DataMember]
        public UploadStatusSessionStatus Status { get; set; }

        [DataMember]
        public string BatchError { get; set; }

        /// <summary>
        /// Nullable, so a session can carry no footnote at all.
        /// </summary>
        [DataMember]
        public FootnoteInfo? Footnote { get; set; }

        [DataMember]
        public UploadStatusFile[] Files { get; set; }
    }
}

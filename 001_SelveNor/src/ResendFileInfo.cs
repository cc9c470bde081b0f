using System;
using System.Runtime.Serialization;

namespace SelveNor
{
    /// <summary>
    ///     Information about resend file info (or forward file info)
    /// </summary>
    [DataContract]
    [SerializablePortable]
    public struct ResendFileInfo
    {
        /// <summary>
        /// Attachment alias
        /// </summary>
        [DataMember]
        public string Alias { get; set; }
        /// <summary>
        /// Attachment ID
        /// </summary>
        [DataMember(Name = "AttachmentID")]
        public string AttachmentId { get; set; }
        /// <summary>
        /// Attachment creation date/time
        /// </summary>
        [DataMember]
        public DateTime? CreatedAt { get; set; }
        /// <summary>
        /// Actual attachment size on disk
        /// </summary>
        [DataMember]
        public long FileSize { get; set; }
        /// <summary>
        /// Raw SHA-1 digest bytes of the attachment; may be null.
        /// </summary>
        [DataMember]
        public byte[] Sha1Hash { get; set; }

        /// <summary>
        /// Returns true if no files are contained in this structure
        /// </summary>
        public bool IsEmpty => (FileSize == 0 || string.IsNullOrEmpty(AttachmentId));
    }
}

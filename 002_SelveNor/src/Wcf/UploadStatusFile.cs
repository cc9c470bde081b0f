/*
 * Value-type snapshot of a file's upload progress: path, byte counts, ids, timing and error.
 */
using SelveNor.Uploads;
using System;
using System.Runtime.Serialization;

namespace SelveNor.Wcf
{
    [SerializablePortable]
    public struct UploadStatusFile
    {
        [DataMember]
        public String SourcePath { get; set; }

        [DataMember]
        public long BytesTotal { get; set; }

        [DataMember]
        public long BytesUploaded { get; set; }

        [DataMember]
        public String AttachmentId { get; set; }

        [DataMember]
        public Guid ElementId { get; set; }

        [DataMember]
        public DateTime? PlacedInQueue { get; set; }

        [DataMember]
        public DateTime? UploadStarted { get; set; }

        [DataMember]
        public DateTime? UploadFinished { get; set; }

        [DataMember]
        public String Error { get; set; }

        /// <summary>
        /// Unlike the other members, State carries no DataMember, so it is left out wherever these
        /// attributes decide what gets serialized.
        /// </summary>
        public UploadingState State { get; set; }
    }
}

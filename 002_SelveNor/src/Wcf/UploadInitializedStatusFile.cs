/*
 * Per-file outcome of initializing an upload: source path, element id, error text and state.
 */
using SelveNor.Uploads;
using System;
using System.Runtime.Serialization;

namespace SelveNor.Wcf
{
    [SerializablePortable]
    public struct UploadInitializedStatusFile
    {
        [DataMember]
        public String SourceFilePath { get; set; }

        [DataMember]
        public Guid ElementId { get; set; }

        [DataMember]
        public String Error { get; set; }
        
        [DataMember]
        public UploadingState State { get; set; }
    }
}

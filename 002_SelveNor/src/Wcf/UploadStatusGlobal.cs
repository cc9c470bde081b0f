/*
 * Carries the overall upload throughput in bytes per second.
 */
using System.Runtime.Serialization;

namespace SelveNor.Wcf
{
    [DataContract]
    public struct UploadStatusGlobal
    {
        [DataMember]
        public long BytesPerSecond { get; set; }
    }
}

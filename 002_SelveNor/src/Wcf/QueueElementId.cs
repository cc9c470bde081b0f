/*
 * Identifies one queued element by its element id together with its session id.
 */
using System;
using System.Runtime.Serialization;

namespace SelveNor.Wcf
{
    [DataContract]
    public struct QueueElementId
    {
        [DataMember]
        public Guid ElementId { get; set; }

        [DataMember]
        public Guid SessionId { get; set; }
    }
}

/*
 * Carries a native window handle as a 64-bit integer for serialization.
 */
using System.Runtime.Serialization;

namespace SelveNor.Wcf
{
    [DataContract]
    public class NativeWindowInfo
    {
        [DataMember]
        public long Handle { get; set; }
    }
}

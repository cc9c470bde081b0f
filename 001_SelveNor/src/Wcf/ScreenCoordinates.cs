/*
 * Serializable X/Y screen point, where the origin (0, 0) counts as empty.
 */
using System.Runtime.Serialization;

namespace SelveNor.Wcf
{
    [DataContract]
    public struct ScreenCoordinates
    {
        [DataMember]
        public int X { get; set; }
        [DataMember]
        public int Y { get; set; }

        public bool IsEmpty => X == 0 && Y == 0;
    }
}

/*
 * Serializable screen point; the origin (0, 0) reports IsEmpty, the same as an unset value.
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

        public bool IsEmpty
        {
            get { return X == 0 && Y == 0; }
        }
    }
}

/*
 * Placement for a hosted UI window: whether it is modal, its screen coordinates and its parent
 * window.
 */
using System.Runtime.Serialization;

namespace SelveNor.Wcf
{
    [DataContract]
    public class UIHostParameters
    {
        [DataMember]
        public bool IsModal { get; set; }

        [DataMember]
        public ScreenCoordinates ScreenCoordinates { get; set; }

        [DataMember]
        public NativeWindowInfo ParentWindow { get; set; }
    }
}

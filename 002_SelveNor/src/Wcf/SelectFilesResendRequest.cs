/*
 * Request to pick files for resending within a session, given the attachments currently present
 * and a parent window.
 */
using System;
using SelveNor.Uploads;
using System.Runtime.Serialization;

namespace SelveNor.Wcf
{
    [DataContract]
    public class SelectFilesResendRequest
    {
        [DataMember]
        public Guid SessionId { get; set; }

        [DataMember]
        public String[] CurrentAttachments { get; set; }

        [DataMember]
        public NativeWindowInfo WindowInfo { get; set; }
    }
}

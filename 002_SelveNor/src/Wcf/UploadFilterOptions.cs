/*
 * Filter settings for upload status within one session, with the ErrorsOnly and AllowShowEmpty
 * flags.
 */
using System.Runtime.Serialization;

namespace SelveNor.Wcf
{
    [DataContract]
    public class UploadFilterOptions
    {
        [DataMember]
        public System.Guid SessionId { get; set; }

        [DataMember]
        public bool ErrorsOnly { get; set; }

        [DataMember]
        public bool AllowShowEmpty { get; set; }
    }
}

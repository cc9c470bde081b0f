using System.Runtime.Serialization;

namespace SelveNor.Wcf
{
    /// <summary>
    /// How the configuration (sign-in) dialog is shown: waited for or not, the email domains
    /// offered for the user name, and whether an automatic sign-in may be tried first.
    /// </summary>
    [DataContract]
    public class DisplayConfigRequest
    {
        [DataMember]
        public bool InSync { get; set; }

        [DataMember]
        public string[] DefaultEmailDomains { get; set; }

        [DataMember]
        public bool SuppressAutoLogOn { get; set; }

        /// <summary>
        /// A new request each time, as callers may change the one they get.
        /// </summary>
        public static DisplayConfigRequest Async => new DisplayConfigRequest { InSync = false };

        public static DisplayConfigRequest Synchronous => new DisplayConfigRequest { InSync = true };
    }
}

/*
 * Request carrying a URL and a parent window, plus an error holder that keeps only an exception's
 * message.
 */
using System;
using System.Runtime.Serialization;

namespace SelveNor.Wcf
{
    [DataContract]
    public class InjectUrlRequest
    {
        [DataMember]
        public NativeWindowInfo ParentWindow { get; set; }

        [DataMember]
        public String Url { get; set; }

        [DataMember]
        public WcfErrorInfo Exception { get; set; }
    }

    [DataContract]
    public struct WcfErrorInfo
    {
        [DataMember]
        public string Message { get; set; }

        public static WcfErrorInfo Create(System.Exception ex)
        {
            // Only the message is kept; a null exception gives a null Message instead of throwing.
            return new WcfErrorInfo { Message = (ex != null) ? ex.Message : null };
        }
    }
}

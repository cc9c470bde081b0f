/*
 * Message contents for sending: To, Cc and Bcc recipient arrays, sender, subject and HTML body.
 */
using System.Runtime.Serialization;

namespace SelveNor.Wcf
{
    [DataContract]
    public struct SendMessageInfo
    {
        [DataMember]
        public string[] RecipientsTo
        {
            get;
            set;
        }

        [DataMember]
        public string[] RecipientsCc
        {
            get;
            set;
        }

        [DataMember]
        public string[] RecipientsBcc
        {
            get;
            set;
        }

        /// <summary>
        /// Sender has no DataMember attribute, so it is not carried when this struct passes through
        /// the data contract.
        /// </summary>
        public string Sender
        {
            get;
            set;
        }

        [DataMember]
        public string Subject
        {
            get;
            set;
        }

        [DataMember]
        public string HtmlBody
        {
            get;
            set;
        }
    }
}

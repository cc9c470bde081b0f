/*
 * Holds one outgoing message's session id, subject, HTML body, sender, optional footnote and its
 * To, Cc and Bcc address lists. The lists are created once, are never replaced, and are filled by
 * callers through GetRecipientList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelveNor.Wcf;

namespace SelveNor
{
    [Serializable]
    internal class UploadAttachmentData
    {
        public Guid SessionId { get; set; }
        public string Subject { get; set;  }
        public string HtmlBody { get; set;  }
        public FootnoteInfo? Footnote { get; set; }
        public string Sender  { get; set;  }

        /// <summary>
        /// Any value other than To or Cc, Bcc included, gets the Bcc list, so the result is never
        /// null.
        /// </summary>
        public List<string> GetRecipientList(RecipientType recipientType)
        {
            switch (recipientType)
            {
                case RecipientType.To:
                    return recTo;
                case RecipientType.Cc:
                    return recCc;
                default:
                    return recBcc;
            }
        }

        /// <summary>
        /// Union drops duplicates, so an address listed in both To and Cc is yielded once.
        /// </summary>
        public IEnumerable<string> AllRecipients => recTo.Union(recCc).Union(recBcc);

        private readonly List<string> recTo = new List<string>();
        private readonly List<string> recCc = new List<string>();
        private readonly List<string> recBcc = new List<string>();
    }
}

/*
 * Footnote text carried in both plain and HTML form, with an emptiness test and a combined text
 * rendering.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;

namespace SelveNor.Wcf
{
    [DataContract]
    public struct FootnoteInfo
    {
        [DataMember]
        public string Plaintext
        {
            get;
            set;
        }

        [DataMember]
        public string Html
        {
            get;
            set;
        }

        public bool IsEmpty
        {
            get
            {
                // Text made only of whitespace counts as empty in both fields.
                return String.IsNullOrWhiteSpace(Plaintext) && String.IsNullOrWhiteSpace(Html);
            }
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            if (!String.IsNullOrEmpty(this.Plaintext))
            {
                builder.Append(this.Plaintext);
            }

            if (!String.IsNullOrEmpty(this.Html))
            {
                // The HTML header is written only when plaintext came first. For plaintext "a" and
                // html "<b>", the result is line "a", the header line, a blank line, then "<b>"
                // with a trailing newline.
                if (builder.Length > 0)
                {
                    builder.AppendLine();
                    builder.AppendLine("---- (HTML) ---- ");
                    builder.AppendLine();
                }

                builder.AppendLine(this.Html);
            }

            return builder.ToString();
        }
    }
}

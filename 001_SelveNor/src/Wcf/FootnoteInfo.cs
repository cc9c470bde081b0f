/*
 * Data-contract footnote with plain-text and HTML versions, an emptiness check, and a ToString
 * that joins whichever parts are set.
 */
using System.Runtime.Serialization;
using System.Text;

namespace SelveNor.Wcf
{
    [DataContract]
    public struct FootnoteInfo
    {
        /// <summary>
        /// Plain ASCII text footnote
        /// </summary>
        [DataMember]
        public string Plaintext { get; set; }

        /// <summary>
        /// HTML text footnote
        /// </summary>
        [DataMember]
        public string Html { get; set; }

        /// <summary>
        /// Whitespace-only text counts as empty here, but ToString still prints it, because
        /// ToString skips only null or empty strings.
        /// </summary>
        public bool IsEmpty => string.IsNullOrWhiteSpace(Plaintext) && string.IsNullOrWhiteSpace(Html);

        public override string ToString()
        {
            var sb = new StringBuilder();

            if (!string.IsNullOrEmpty(Plaintext))
            {
                sb.Append(Plaintext);
            }
            if (!string.IsNullOrEmpty(Html))
            {
                // The separator is added only when both parts are present. For example, Plaintext
                // "a" and Html "b" give "a", the marker line, a blank line, then "b".
                if (sb.Length > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("---- (HTML) ---- ");
                    sb.AppendLine();
                }
                sb.AppendLine(Html);
            }

            return sb.ToString();
        }
    }
}

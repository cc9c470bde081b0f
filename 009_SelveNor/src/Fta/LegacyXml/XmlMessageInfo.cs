/*
 * Shared message metadata mapped by XmlSerializer. Dates and the authorization enum are marked
 * XmlIgnore and travel through string or int proxy properties that convert to and from the typed
 * values. ResolvePath expands %TOKEN% and %TOKEN:n% placeholders in a path mask from the current
 * date, the sender and the subject, then cuts the result to a length limit. ToString serializes
 * the runtime type without an XML declaration.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

namespace SelveNor.Fta.LegacyXml
{
    public class XmlMessageInfo
    {
        /// <summary>
        /// Created is written with date and time, but ExpiresAt with the date only, so its time of
        /// day is lost on a round trip and reads back as midnight.
        /// </summary>
        private const string DateFormatMaskXmlWithTime = "yyyy-MM-dd HH:mm:ss";
        private const string DateFormatMaskXmlNoTime = "yyyy-MM-dd";

        /// <summary>
        ///   Gets or sets message ID.
        /// </summary>
        [XmlElement("id")]
        public string Id { get; set; }

        /// <summary>
        ///   Gets or sets sender's email address.
        /// </summary>
        [XmlElement("sender")]
        public string Sender { get; set; }

        /// <summary>
        ///   Gets or sets set of recipients' email addresses.
        /// </summary>
        [XmlArray("recipients"), XmlArrayItem("recipient")]
        public string[] Recipients { get; set; }

        /// <summary>
        /// Carried in XML by XmlCreated.
        /// </summary>
        [XmlIgnore]
        public DateTime Created
        { get; set; }

        [XmlIgnore]
        public DateTime ExpiresAt { get; set; }

        /// <summary>
        /// Resolves single tokens for ResolvePath. A new helper is made for each call, so all date
        /// tokens in one mask share one cached clock reading.
        /// </summary>
        class PathTokenResolverHelper
        {
            private readonly XmlMessageInfo _parent;

            private DateTime? _now;

            /// <summary>
            /// The clock is read at the first date token and that value is reused, so one mask
            /// never mixes two moments, for example across midnight.
            /// </summary>
            private DateTime Now { get { return _now ?? (_now = DateTime.Now).Value; } }

            public PathTokenResolverHelper(XmlMessageInfo parent)
            { _parent = parent; }

            public string ResolveToken(string token, string defaultValue)
            {
                // args[0] names the token and args[1], if present, is a length limit; "SENDER:5"
                // splits into "SENDER" and "5".
                string[] args = token.Split(':');

                switch (args[0])
                {
                    // Year modulo 100, zero-padded, so a remainder of 5 becomes "05".
                    case "YY":
                        return (Now.Year % 100).ToString("00", CultureInfo.InvariantCulture);
                    case "YYYY":
                        return Now.Year.ToString("0000", System.Globalization.CultureInfo.InvariantCulture);
                    case "MM":
                        return Now.Month.ToString("00", System.Globalization.CultureInfo.InvariantCulture);
                    // M and D are unpadded: month 3 gives "3", where MM gives "03".
                    case "M":
                        return Now.Month.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
                    case "DD":
                        return Now.Day.ToString("00", System.Globalization.CultureInfo.InvariantCulture);
                    case "D":
                        return Now.Day.ToString("0", System.Globalization.CultureInfo.InvariantCulture);


                    // Text after the first '@' in Sender. A null or empty sender, or one with no
                    // '@', gives null, which TruncateByArgs returns unchanged.
                    case "DOMAIN":
                        {
                            string str = null;
                            if (!string.IsNullOrEmpty(_parent.Sender))
                            {
                                int lastDot = _parent.Sender.IndexOf('@');
                                if (lastDot >= 0)
                                { str = _parent.Sender.Substring(lastDot + 1); }
                            }
                            return TruncateByArgs(str, args);
                        }

                    case "SENDER":
                        return TruncateByArgs(_parent.Sender, args);

                    case "SUBJECT":
                        return TruncateByArgs(_parent.Subject, args);

                    // ResolvePath passes the whole match as defaultValue, so an unknown token such
                    // as %FOO% stays in the output as written.
                    default:
                        return defaultValue;
                }
            }

            /// <summary>
            /// Cuts value to args[1] characters only when that parses with NumberStyles.None
            /// (digits only, no sign or spaces), is above zero and is below the length. For
            /// example, "SUBJECT:4" on "Quarterly" gives "Quar". A missing, zero or malformed
            /// limit, or a null or empty value, leaves value as it is.
            /// </summary>
            private static string TruncateByArgs(string value, string[] args)
            {
                int maxLength;

                if (!string.IsNullOrEmpty(value)
                    && args.Length > 1
                    && int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out maxLength)
                    && value.Length > maxLength
                    && maxLength > 0
                    )
                { value = value.Substring(0, maxLength); }
                return value;
            }
        }

        /// <summary>
        /// Resolves each placeholder, then truncates the whole string. With sender "abcdef",
        /// "%SENDER:3%/x" gives "abc/x". maxLength must not be negative, because Substring would
        /// then throw.
        /// </summary>
        public string ResolvePath(string pathMask, int maxLength)
        {
            var resolveHelper = new PathTokenResolverHelper(this);

            // The lazy .*? ends each match at the next %, so "%A%B%" matches only %A% and leaves
            // "B%" as plain text.
            string value = Regex.Replace(
                pathMask,
                "%(?<w>.*?)%",
                m =>
                {
                    string word = m.Groups["w"].Value;
                    // "%%" has an empty word and becomes one %, which acts as an escape for a
                    // literal percent sign.
                    if (string.IsNullOrEmpty(word))
                    { return "%"; }

                    return resolveHelper.ResolveToken(word, m.Value);
                });

            return (value.Length > maxLength) ? value.Substring(0, maxLength) : value;
        }

        /// <summary>
        /// Written as yyyy-MM-dd. On read, ParseDate may fall back to a looser parse or to the
        /// current time.
        /// </summary>
        [XmlElement("expires_at")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string XmlExpires
        {
            get { return ExpiresAt.ToString(DateFormatMaskXmlNoTime, CultureInfo.InvariantCulture); }
            set { ExpiresAt = ParseDate(value, DateFormatMaskXmlNoTime); }
        }

        /// <summary>
        /// Using GetType() means a derived XmlMessage serializes with its own root and extra
        /// fields. Omitting the declaration leaves only the element markup.
        /// </summary>
        public override string ToString()
        {
            var settings = new XmlWriterSettings { OmitXmlDeclaration = true };
            var builder = new StringBuilder();

            using (var writer = XmlWriter.Create(builder, settings))
            {
                var xs = new XmlSerializer(GetType());
                xs.Serialize(writer, this);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Stores SecureOption as its underlying int. The cast accepts any int on read, even one
        /// that matches no named member.
        /// </summary>
        [XmlElement("authorization")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int XmlAuthorization
        { get { return (int)Authorization; } set { Authorization = (SecureOption)value; } }

        [XmlElement("authorization_description")]
        public string AuthorizationDescription { get; set; }

        [XmlElement("subject")]
        public string Subject { get; set; }

        [XmlElement("size")]
        public string Size { get; set; }

        [XmlIgnore]
        public SecureOption Authorization { get; set; }

        [XmlElement("created_at")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string XmlCreated
        {
            get { return Created.ToString(DateFormatMaskXmlWithTime, CultureInfo.InvariantCulture); }
            set { Created = ParseDate(value, DateFormatMaskXmlWithTime); }
        }

        /// <summary>
        /// Never throws. It tries the exact mask first, then a general invariant-culture parse,
        /// then falls back to DateTime.Now for null, empty or unreadable text. For example, a
        /// date-only string given to XmlCreated fails the time mask, passes the general parse and
        /// becomes midnight.
        /// </summary>
        private static DateTime ParseDate(string value, string preferredMask)
        {
            DateTime dt;
            if (DateTime.TryParseExact(value, preferredMask, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
            { return dt; }

            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
            { return dt; }

            return DateTime.Now;
        }
    }
}

/*
 * Holds message header fields bound to XML elements. The DateTime and enum properties are ignored
 * by the serializer and are carried instead by string or int shadow properties that format and
 * parse them. ResolvePath expands %TOKEN% placeholders in a path mask from the sender, the subject
 * and the current date, then cuts the result to a maximum length. ToString serializes the runtime
 * type to an XML fragment.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

namespace SelveNor.Fta.LegacyXml
{
    public class XmlMessageInfo
    {
        /// <summary>
        /// Created round-trips with seconds; ExpiresAt is written with the date only.
        /// </summary>
        private const string DateFormatMaskXmlWithTime = "yyyy-MM-dd HH:mm:ss";
        private const string DateFormatMaskXmlNoTime = "yyyy-MM-dd";

        [XmlElement("id")]
        public string Id { get; set; }

        [XmlElement("sender")]
        public string Sender { get; set; }

        [XmlArrayItem("recipient")]
        [XmlArray("recipients")]
        public string[] Recipients { get; set; }

        [XmlIgnore]
        public DateTime Created { get; set; }

        [XmlIgnore]
        public DateTime ExpiresAt { get; set; }

        /// <summary>
        /// Placeholders match non-greedily, so "%A%%B%" yields two tokens. "%%" becomes a single
        /// "%", and unknown tokens stay as written, percents included. For example, "%SUBJECT:5%"
        /// with subject "Quarterly report" gives "Quart". The whole result is then cut to
        /// maxLength, and a negative maxLength makes Substring throw.
        /// </summary>
        public string ResolvePath(string pathMask, int maxLength)
        {
            // One helper per call, so every date token in a path shares one captured time.
            var resolveHelper = new PathTokenResolverHelper(this);
            string path = Regex.Replace(pathMask, "%(?<w>.*?)%",
                m =>
                    {
                        string key = m.Groups["w"].Value;

                        if (string.IsNullOrEmpty(key))
                            return "%";

                        return resolveHelper.ResolveToken(key, m.Value);
                    });

            return path.Length > maxLength ? path.Substring(0, maxLength) : path;
        }

        private class PathTokenResolverHelper
        {
            private readonly XmlMessageInfo _parent;
            /// <summary>
            /// Read once on first use, so "%YYYY%-%MM%-%DD%" cannot mix values from either side of
            /// midnight.
            /// </summary>
            private DateTime? _now;
            private DateTime Now
            {
                get
                {
                    if (!_now.HasValue)
                        _now = DateTime.Now;

                    return _now.Value;
                }
            }

            public PathTokenResolverHelper(XmlMessageInfo parent)
            {
                _parent = parent;
            }

            public string ResolveToken(string token, string defaultValue)
            {
                // A token such as "SENDER:10" splits into the name and an optional length; date
                // tokens ignore the length.
                string[] parts = token.Split(':');
                string str = null;
                switch (parts[0])
                {
                    // Takes the text after the first '@'. An empty sender or one with no '@'
                    // leaves str null.
                    case "DOMAIN":
                        if (!string.IsNullOrEmpty(_parent.Sender))
                        {
                            int atIdx = _parent.Sender.IndexOf('@');
                            if (atIdx >= 0)
                                str = _parent.Sender.Substring(atIdx + 1);
                        }
                        break;
                    case "YYYY":
                        return Now.Year.ToString("0000", CultureInfo.InvariantCulture);
                    case "YY":
                        // The last two digits of the year, zero-padded.
                        return (Now.Year % 100).ToString("00", CultureInfo.InvariantCulture);
                    case "MM":
                        return Now.Month.ToString("00", CultureInfo.InvariantCulture);
                    case "DD":
                        return Now.Day.ToString("00", CultureInfo.InvariantCulture);
                    // M and D carry no leading zero, unlike MM and DD.
                    case "M":
                        return Now.Month.ToString("0", CultureInfo.InvariantCulture);
                    case "D":
                        return Now.Day.ToString("0", CultureInfo.InvariantCulture);
                    case "SENDER":
                        str = _parent.Sender;
                        break;
                    case "SUBJECT":
                        str = _parent.Subject;
                        break;
                    default:
                        // Unknown names return the full match, percents included, so the text is
                        // left unchanged.
                        return defaultValue;
                }

                return TruncateByArgs(str, parts);
            }

            /// <summary>
            /// Truncates only when the length argument parses under NumberStyles.None (no sign or
            /// spaces), is above zero and is shorter than the value. So "SUBJECT:0", "SUBJECT:-3"
            /// and "SUBJECT:x" all leave the subject whole.
            /// </summary>
            private static string TruncateByArgs(string value, string[] args)
            {
                if (!string.IsNullOrEmpty(value) && args.Length > 1)
                {
                    int maxLen;
                    if (
                        (int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out maxLen) &&
                        (value.Length > maxLen)) && (maxLen > 0))
                    {
                        value = value.Substring(0, maxLen);
                    }
                }

                return value;
            }
        }

        /// <summary>
        /// Written as date only, so any time part of ExpiresAt is dropped on serialization.
        /// </summary>
        [XmlElement("expires_at")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string XmlExpires
        {
            get { return ExpiresAt.ToString(DateFormatMaskXmlNoTime, CultureInfo.InvariantCulture); }
            set { ExpiresAt = ParseDate(value, DateFormatMaskXmlNoTime); }
        }

        /// <summary>
        /// GetType() makes a subclass such as XmlMessage serialize its own fields too; the XML
        /// declaration is left out.
        /// </summary>
        public override string ToString()
        {
            XmlWriterSettings settings = new XmlWriterSettings { OmitXmlDeclaration = true };
            StringBuilder builder = new StringBuilder();

            using (XmlWriter writer = XmlWriter.Create(builder, settings))
            {
                XmlSerializer serializer = new XmlSerializer(GetType());
                serializer.Serialize(writer, this);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Casts between int and SecureOption with no range check, so unknown numbers pass through
        /// as they are.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [XmlElement("authorization")]
        public int XmlAuthorization
        {
            get { return (int)Authorization; }
            set { Authorization = (SecureOption)value; }
        }

        [XmlElement("authorization_description")]
        public string AuthorizationDescription { get; set; }

        [XmlElement("subject")]
        public string Subject { get; set; }

        [XmlElement("size")]
        public string Size { get; set; }

        /// <summary>
        /// Gets or sets the authorization.
        /// </summary>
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
        /// Tries the exact mask first, then a general invariant-culture parse. A null, empty or
        /// unparseable value yields the current local time instead of throwing.
        /// </summary>
        private static DateTime ParseDate(string value, string preferredMask)
        {
            DateTime date;
            if (DateTime.TryParseExact(value, preferredMask, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out date))
                return date;

            if (DateTime.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out date))
                return date;

            return DateTime.Now;
        }
    }
}

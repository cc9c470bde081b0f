/*
 * Adds helpers on the serializer and response parser interfaces. The write helpers do nothing when
 * the serializer or the value is missing, send strings as plain text and send dates as day-only
 * text, while the read helpers turn a parser's raw string at a path into a nullable bool or a
 * local date.
 */
using System;

namespace SelveNor.HttpHelpers
{
    public static class ContentSerializerExtensions
    {
        public static void WriteField(this IContentSerializer serializer, string fieldName, string value)
        {
            if (serializer != null)
            {
                serializer.WriteField(fieldName, value, TextMode.Plaintext);
            }
        }

        public static void WriteField(this IContentSerializer serializer, string fieldName, bool? value)
        {
            if (value.HasValue && serializer != null)
            {
                serializer.WriteField(fieldName, value.Value);
            }
        }

        public static void WriteField(this IContentSerializer serializer, string fieldName, DateTime? value)
        {
            if (value.HasValue && serializer != null)
            {
                // Formats with the invariant culture to year, month and day only, so the time of
                // day is dropped and the text does not depend on the current culture.
                WriteField(serializer, fieldName, value.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        public static bool? GetDataBool(this IResponseContentParser parser, string path)
        {
            // A null parser, missing data or text that bool.TryParse rejects (it accepts true or
            // false in any letter case) all give null.
            var data = parser == null ? null : parser.GetData(path);
            bool b;
            if (data != null && bool.TryParse(data, out b))
            {
                return b;
            }
            return null;
        }

        public static DateTime? GetDataDateLocal(this IResponseContentParser parser, string path)
        {
            // Unlike GetDataBool, a null parser throws here instead of giving null.
            if (parser == null)
            {
                throw new ArgumentNullException("parser");
            }

            string value = parser.GetData(path);
            DateTimeOffset date;
            if (!string.IsNullOrEmpty(value) && DateTimeOffset.TryParse(value, out date))
            {
                // Text with an offset is converted to this machine's time zone, and text without
                // one is read as local time; the DateTime returned has Kind Unspecified.
                return date.ToLocalTime().DateTime;
            }
            return null;
        }
    }
}

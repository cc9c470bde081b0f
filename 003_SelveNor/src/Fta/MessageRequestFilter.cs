/*
 * Turns a message filter into a query string: LastHours wins when positive, otherwise SinceDate is
 * used, and otherwise null requests all messages. ToString returns the same string.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace SelveNor.Fta
{
    [SerializablePortable]
    public struct MessageRequestFilter
    {
        public Int32 LastHours { get; set; }
        public DateTime? SinceDate { get; set; }
        /// <summary>
        /// True when either filter will produce a query; a LastHours of zero or less counts as
        /// unset.
        /// </summary>
        public Boolean HasValue => LastHours > 0 || SinceDate.HasValue;

        [MaybeNull]
        public String RequestQueryString
        {
            get
            {
                if (LastHours > 0)
                {
                    // Example: LastHours 24 gives "sent_in_the_last=24".
                    return String.Format(CultureInfo.InvariantCulture, "sent_in_the_last={0}", LastHours);
                }
                else if (SinceDate.HasValue)
                {
                    // Only year, month and day are written, padded to four, two and two digits
                    // with the invariant culture, so the time of day is dropped.
                    var dt = SinceDate.Value;
                    // Must use explicit format here, passing of 'dt.ToString("yyyy-MM-dd")' couses errors
                    return String.Format(CultureInfo.InvariantCulture, "sent_after={0:0000}-{1:00}-{2:00}", dt.Year,
                                         dt.Month, dt.Day);
                }
                else
                {
                    // Request all messages
                    return null;
                }
            }
        }

        [return: MaybeNull]
        public override String ToString() => RequestQueryString;
    }
}

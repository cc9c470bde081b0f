/*
 * Formats user-visible text with the current culture and builds readable durations and file sizes
 * from message masks. Overloads that take a FormatString use its DefaultValue unchanged, while the
 * plain-string overloads first turn the escape sequences \n and \r into real line breaks. A
 * FormatException never reaches the caller: it is reported through TraceError and the unformatted
 * mask is returned. ToString and BytesToString choose a mask by magnitude and pass it back through
 * the same Format methods.
 */
using System;
using System.Globalization;
using System.Linq;

namespace SelveNor.Services
{
    class DefaultFormatter : IFormatter
    {
        private readonly ITraceWriter trace;

        public DefaultFormatter(ITraceWriter trace)
        {
            this.trace = trace;
        }

        public string LocalizeString(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            // Literal backslash-n and backslash-r pairs become a newline and a carriage return;
            // null or empty input is returned unchanged.
            return value.Replace("\\n", "\n").Replace("\\r", "\r");
        }

        public string LocalizeString(FormatString value)
        {
            // No translation or escape handling happens here; the default text is returned as is.
            return value.DefaultValue;
        }

        public string Format(FormatString formatValue, object par)
        {
            var value = LocalizeString(formatValue);
            try
            {
                return string.Format(CultureInfo.CurrentCulture, value, par);
            }
            catch (FormatException)
            {
                // The trace message is itself built through the two-argument string overload, and
                // the fallback is the mask taken from DefaultValue.
                TraceError(Format(@"Invalid format mask: {0} from formatValue {1}", value, formatValue));
                return value;
            }
        }

        private void TraceError(string msg)
        {
            // Any exception from the trace writer, including one from a null writer, is swallowed,
            // so reporting a bad mask cannot raise a new failure.
            try
            {
                trace.TraceError(msg);
            }
            catch
            {
            }
        }

        public string Format(FormatString formatValue, object par1, object par2)
        {
            var value = LocalizeString(formatValue);
            try
            {
                return string.Format(CultureInfo.CurrentCulture, value, par1, par2);
            }
            catch (FormatException)
            {
                TraceError(Format(@"Invalid format mask: {0} from formatValue {1}", value, formatValue));
                return value;
            }
        }

        public string Format(FormatString formatValue, params object[] pars)
        {
            var value = LocalizeString(formatValue);
            try
            {
                return string.Format(CultureInfo.CurrentCulture, value, pars);
            }
            catch (FormatException)
            {
                TraceError(Format(@"Invalid format mask: {0} from formatValue {1}", value, formatValue));
                return value;
            }
        }

        public string Format(string formatValue, object par)
        {
            try
            {
                return string.Format(CultureInfo.CurrentCulture, LocalizeString(formatValue), par);
            }
            catch (FormatException)
            {
                TraceError(Format(@"Invalid format mask: {0}", formatValue));
                // The string overloads fall back to the mask as it was passed in, before the
                // escape sequences were replaced.
                return formatValue;
            }
        }

        public string Format(string formatValue, object par1, object par2)
        {
            try
            {
                return string.Format(CultureInfo.CurrentCulture, LocalizeString(formatValue), par1, par2);
            }
            catch (FormatException)
            {
                TraceError(Format(@"Invalid format mask: {0}", formatValue));
                return formatValue;
            }
        }

        public string Format(string formatValue, params object[] pars)
        {
            try
            {
                return string.Format(CultureInfo.CurrentCulture, LocalizeString(formatValue), pars);
            }
            catch (FormatException)
            {
                TraceError(Format(@"Invalid format mask: {0}", formatValue));
                return formatValue;
            }
        }

        public string GetFileSize(long bytes)
        {
            // Uses one decimal place for both megabytes and kilobytes.
            return BytesToString(bytes, 1, 1);
        }

        private static string GetDecimalMask(int decimals)
        {
            // For example, 2 gives ".00", and zero or a negative count gives an empty mask.
            if (decimals > 0)
            {
                return @"." + new string('0', decimals);
            }
            return "";
        }

        public string ToString(TimeSpan? timeSpan)
        {
            if (timeSpan == null)
            {
                return null;
            }
            return ToString(timeSpan.Value);
        }

        private static MessageHelper Messages
        {
            get { return Utils.Messages; }
        }

        public string ToString(TimeSpan timeSpan)
        {
            // Hours are truncated and only the minutes component is added, so 90 minutes gives 1
            // and 30. Between one minute and one hour the seconds are dropped, and shorter or
            // negative spans pass TotalSeconds as a fraction such as 12.5.
            if (timeSpan.TotalHours >= 1)
            {
                return Format(Messages.TimeLeft_HoursMin, (int)timeSpan.TotalHours, timeSpan.Minutes);
            }
            if (timeSpan.TotalMinutes >= 1)
            {
                return Format(Messages.TimeLeft_Min, timeSpan.Minutes);
            }
            return Format(Messages.TimeLeft_Sec, timeSpan.TotalSeconds);
        }

        public string BytesToString(long bytes, int mbDecimals, int kbDecimals)
        {
            // The limits are strict. Exactly 1048576 bytes goes to the KB mask with the value
            // 1024, exactly 1024 bytes goes to the bytes mask, and 1572864 bytes gives 1.5 for the
            // MB mask. Every X in the MB and KB masks is replaced by the decimal mask first.
            if (bytes > 1048576L)
            {
                return Format(Messages.FileSize_MB.Replace("X", GetDecimalMask(mbDecimals)), (double)bytes / 1024 / 1024);
            }
            if (bytes > 1024L)
            {
                return Format(Messages.FileSize_KB.Replace("X", GetDecimalMask(kbDecimals)), (double)bytes / 1024);
            }
            return Format(Messages.FileSize_Bytes, bytes);
        }
    }
}

/*
 * Formats user-facing text: composite format masks in the current culture, time spans as time-left
 * messages, and byte counts as byte, KB or MB sizes. No Format overload throws on a bad mask.
 * Instead it traces the problem through the injected trace writer and returns the mask
 * unformatted. A FormatString resolves only to its DefaultValue. In a plain string, the literal
 * backslash-n and backslash-r sequences become real line breaks before formatting.
 */
using System;
using System.Globalization;

namespace SelveNor.Services
{
	internal class DefaultFormatter : IFormatter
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
			// Converts two-character escape text into control characters: the text a\nb, with a
			// real backslash, becomes a, a newline, then b.
			return value.Replace("\\n", "\n").Replace("\\r", "\r");
		}

		public string LocalizeString(FormatString value)
		{
			return value.DefaultValue;
		}

		public string Format(FormatString formatValue, object par)
		{
			string text = LocalizeString(formatValue);
			try
			{
				return string.Format(CultureInfo.CurrentCulture, text, par);
			}
			catch (FormatException)
			{
				// The diagnostic goes through the plain-string overload with a fixed mask that
				// always parses, so this fallback cannot recurse.
				TraceError(Format("Invalid format mask: {0} from formatValue {1}", text, formatValue));
				return text;
			}
		}

		private void TraceError(string msg)
		{
			// Any failure while tracing is swallowed, so reporting a bad mask never surfaces as an
			// exception to the caller.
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
			string text = LocalizeString(formatValue);
			try
			{
				return string.Format(CultureInfo.CurrentCulture, text, par1, par2);
			}
			catch (FormatException)
			{
				TraceError(Format("Invalid format mask: {0} from formatValue {1}", text, formatValue));
				return text;
			}
		}

		public string Format(FormatString formatValue, params object[] pars)
		{
			string text = LocalizeString(formatValue);
			try
			{
				return string.Format(CultureInfo.CurrentCulture, text, pars);
			}
			catch (FormatException)
			{
				TraceError(Format("Invalid format mask: {0} from formatValue {1}", text, formatValue));
				return text;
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
				TraceError(Format("Invalid format mask: {0}", formatValue));
				// The fallback returns the raw mask, so its escape sequences are left unconverted.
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
				TraceError(Format("Invalid format mask: {0}", formatValue));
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
				TraceError(Format("Invalid format mask: {0}", formatValue));
				return formatValue;
			}
		}

		public string GetFileSize(long bytes)
		{
			// File sizes always use one decimal place for both MB and KB.
			return BytesToString(bytes, 1, 1);
		}

		private static string GetDecimalMask(int decimals)
		{
			if (decimals > 0)
			{
				// For example, 2 gives ".00"; zero or a negative count gives an empty mask.
				return "." + new string('0', decimals);
			}
			return "";
		}

		public string ToString(TimeSpan? timeSpan)
		{
			if (!timeSpan.HasValue)
			{
				return null;
			}
			return ToString(timeSpan.Value);
		}

		private static MessageHelper Messages => Utils.Messages;

		public string ToString(TimeSpan timeSpan)
		{
			// Above one hour, whole hours and the minute component are passed: 2 h 30 min gives 2
			// and 30.
			if (timeSpan.TotalHours > 1.0)
			{
				return Format(Messages.TimeLeft_HoursMin, (int)timeSpan.TotalHours, timeSpan.Minutes);
			}
			if (timeSpan.TotalMinutes >= 1.0)
			{
				return Format(Messages.TimeLeft_Min, timeSpan.Minutes);
			}
			// Under a minute, TotalSeconds is passed as a double, so fractional seconds reach the
			// message mask.
			return Format(Messages.TimeLeft_Sec, timeSpan.TotalSeconds);
		}

		public string BytesToString(long bytes, int mbDecimals, int kbDecimals)
		{
			// Thresholds are strict. Exactly 1048576 bytes takes the KB branch as 1024.0, and
			// exactly 1024 bytes stays in bytes. The "X" in the size message is replaced by the
			// decimal mask, so 3145728 bytes with mbDecimals 1 formats 3.0 with a ".0" mask.
			if (bytes > 1048576)
			{
				return Format(Messages.FileSize_MB.Replace("X", GetDecimalMask(mbDecimals)), (double)bytes / 1024.0 / 1024.0);
			}
			if (bytes > 1024)
			{
				return Format(Messages.FileSize_KB.Replace("X", GetDecimalMask(kbDecimals)), (double)bytes / 1024.0);
			}
			return Format(Messages.FileSize_Bytes, bytes);
		}
	}
}

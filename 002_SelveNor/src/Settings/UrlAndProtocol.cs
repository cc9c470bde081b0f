/*
 * Splits a URL into its scheme and the remainder, then rebuilds it. ToString keeps the scheme as
 * parsed, while Combine, ToUri and IsValid fill in https when the scheme is empty.
 */
using System;
using System.Text.RegularExpressions;

namespace SelveNor.Settings
{
	public struct UrlAndProtocol
	{
		public string Protocol { get; set; }

		public string Fragment { get; set; }

		public bool IsValid()
		{
			if (string.IsNullOrEmpty(Fragment))
			{
				return false;
			}
			if (Uri.TryCreate(this.Combine(), UriKind.Absolute, out var result))
			{
				return result != null;
			}
			return false;
		}

		private static string Combine(string protocol, string urlFragment)
		{
			if (!string.IsNullOrEmpty(protocol))
			{
				return protocol + "://" + urlFragment;
			}
			return urlFragment;
		}

		private string ProtocolOrDefault => (!string.IsNullOrEmpty(Protocol)) ? Protocol : "https";

		public string Combine()
		{
			return Combine(ProtocolOrDefault, Fragment);
		}

		public override string ToString()
		{
			return Combine(Protocol, Fragment);
		}

		public Uri ToUri()
		{
			// new Uri throws for text that is not a valid absolute URI; IsValid performs the same
			// check without throwing.
			return new Uri(this.Combine());
		}

		public UrlAndProtocol WithProtocol(string protocol)
		{
			// Because this is a struct, the copy is changed and the original keeps its protocol.
			UrlAndProtocol result = this;
			result.Protocol = protocol;
			return result;
		}

		public static UrlAndProtocol Parse(string value)
		{
			if (value == null)
			{
				throw new ArgumentNullException("value");
			}
			return ParseInternal(value);
		}

		internal static UrlAndProtocol ParseInternal(string value)
		{
			// Only "://" after at least one character counts as the separator, so "://x" is kept
			// whole as the fragment.
			int separatorIndex = value.IndexOf("://", StringComparison.Ordinal);
			UrlAndProtocol result = default(UrlAndProtocol);
			result.Protocol = ((separatorIndex > 0) ? value.Substring(0, separatorIndex) : "");
			string remainder = ((separatorIndex > 0) ? value.Substring(separatorIndex + 3) : value);
			// Trailing slashes are trimmed only when no slash is followed by another character:
			// "host/" becomes "host", but "host/app/" keeps its slash.
			if (!Regex.IsMatch(remainder, "/."))
			{
				remainder = remainder.TrimEnd('/');
			}
			result.Fragment = remainder.Trim();
			return result;
		}
	}
}

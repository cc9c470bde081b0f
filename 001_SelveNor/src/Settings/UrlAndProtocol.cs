/*
 * Splits a URL into a protocol and the rest, called the fragment, and rebuilds it. Combine and
 * ToUri fill in https when no protocol was given, while ToString keeps an empty protocol and
 * returns the fragment alone.
 */
using System;
using System.Text.RegularExpressions;

namespace SelveNor.Settings {

	public struct UrlAndProtocol {
		public string Protocol { get; set; }
		public string Fragment { get; set; }
		
		public bool IsValid() {
			if (string.IsNullOrEmpty(Fragment)) {
				return false;
			}
			
			Uri uri;
			return (Uri.TryCreate(Combine(), UriKind.Absolute, out uri) && uri != null);
		}

		static string Combine(string protocol, string urlFragment) {
			if (!string.IsNullOrEmpty(protocol)) {
				return protocol + "://" + urlFragment;
			}
			// Special case
			return urlFragment;
		}

		string ProtocolOrDefault {
			get {
				return string.IsNullOrEmpty(Protocol) ? "https" : Protocol;
			}
		}
	
		public string Combine() {
			return Combine(ProtocolOrDefault, Fragment);
		}

		public override string ToString() {
			return Combine(Protocol, Fragment);
		}

		public Uri ToUri() {
			if (string.IsNullOrEmpty(Fragment)) {
				return null;
			}
			
			return new Uri(Combine());
		}
		
		/// <summary>
		/// Being a struct, the copy is changed and the original stays as it was.
		/// </summary>
		public UrlAndProtocol WithProtocol(string protocol) {
			var instance = this;
			instance.Protocol = protocol;
			return instance;
		}
		
		public static UrlAndProtocol Parse(string value) {
			if (value == null) {
				throw new ArgumentNullException("value");
			}
			return ParseInternal(value);
		}

		internal static UrlAndProtocol ParseInternal(string value) {
			// Only an index above 0 counts as a protocol, so "://x" keeps the whole text as
			// fragment.
			var i = value.IndexOf("://", StringComparison.Ordinal);
			
			var instance = new UrlAndProtocol();
			
			// value without https://
			instance.Protocol = i > 0 ? value.Substring(0, i) : "";
			
			var fragment = i > 0 ? value.Substring(i+3) : value;

			// Trim trailing /, but keep sub-pages
			if (!Regex.IsMatch (fragment, "/.")) {
				fragment = fragment.TrimEnd ('/');
			}
			
			instance.Fragment = fragment.Trim ();
			
			return instance;
		}
	}
}

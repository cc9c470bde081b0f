/*
 * Holds the client's shared settings, which XmlSerializer writes and reads; properties marked as
 * server-configurable can also be filled from server values. The API key is resolved in order: a
 * one-time key, then the persisted key unless it is within its cut-off window before expiry. The
 * persisted key is read through an IApiKeyStorage keyed by URL fragment, user name and the stored
 * XML value, and is cached until any of those three changes. Service URLs are built from
 * DefaultBaseUrl through UrlAndProtocol, with per-path overrides from RegisterUri taking
 * precedence. Enum properties are serialized as numeric strings through helper string properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Globalization;
using SelveNor.Services;
using System.ServiceModel;
using System.Linq;

namespace SelveNor.Settings {
	
	[SerializablePortable]
	public class SharedSettingsData: ISelveNorServiceRequestSettingsData {
		#region Settings
		
		private string defaultBaseUrl;
		
		private bool _defaultBaseUrlForced = false;
		
		/// <summary>
		/// The attribute refers to _defaultBaseUrlForced by its name as text, so the field and this
		/// string must be renamed together.
		/// </summary>
		[ServerConfigurableSetting("BaseUrl", SetDefaultValue = false, TrackIsEnforcedVarName = "_defaultBaseUrlForced")]
		public string DefaultBaseUrl {
			get {
				return defaultBaseUrl;
			}
			
			set {
				defaultBaseUrl = value;
			}
		}
		
		public string SyncTarget { get; set; }
		public string SyncMode { get; set; }
		public string SyncShare { get; set; }
		
		[ServerConfigurableSetting, XmlIgnore]
		public string AutoSignInServiceUrl { get; set; }
		
		public string ApiLogoutUrl { get; set; }
		public bool? ApiLogoutExternal { get; set; }

		private const int defaultUsernameForgetDaysThreshold = 30;
		
		/// <summary>
		/// Warning: DateTime.Now is mangled by XmlSerializer because of UTC-time thing
		/// </summary>
		[ServerConfigurableSetting("user/api_key_expires_at"), EditorBrowsable(EditorBrowsableState.Never)]
		public string ApiKeyExpiresData { get; set; }
		
		public DateTime? ApiKeyExpiresUtc {
			get {
				DateTime utcDateTime;
				// The server sends a 24-hour time ("HH"). A value that does not parse gives null,
				// which then counts as no expiry.
				if (!string.IsNullOrEmpty(ApiKeyExpiresData)
				    && DateTime.TryParseExact(ApiKeyExpiresData, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out utcDateTime)) {
					// AssumeUniversal alone yields a local-kind DateTime, so ToUniversalTime
					// converts it back to the UTC moment the text stated.
					return utcDateTime.ToUniversalTime();
				}
				return null;
			}
		}
		
		[ServerConfigurableSetting(DefaultValue = 5), XmlIgnore]
		public int ApiKeyCutOffValidityMinutes { get; set; }
		
		/// <summary>
		/// Special settings source: service settings are irrelevant when they are suppressed, so just remove it
		/// </summary>
		public void SuppressApiKeyExpiration() {
			ApiKeyExpiresData = null;
		}
		
		public string ResolvedApiKey {
			get {
				if (!string.IsNullOrEmpty(OnetimeApiKey)) {
					return OnetimeApiKey;
				}
				
				// The key is dropped early by the cut-off: with expiry at 12:00 UTC and a cut-off
				// of 5 minutes, null is returned from 11:55 UTC on.
				if (ApiKeyExpiresUtc != null
				    && ApiKeyExpiresUtc.Value.Subtract(TimeSpan.FromMinutes(ApiKeyCutOffValidityMinutes)) < DateTime.UtcNow) {
					return null;
				}
				
				return PersistedApiKey;
			}
		}
		
		[ServerConfigurableSetting("user/message_recipient_domains", LegacyCompatibilityData = "30200|user/recipients_domains")]
		public string[] AllowRecipientsDomains {
			get;
			set;
		}
		
		/// <summary>
		/// Being an iterator, the null check and all validation run only when the result is
		/// enumerated. Each yielded string is an error message; no messages means every address
		/// passed or no allowed domains are set.
		/// </summary>
		public IEnumerable<string> ValidateEmailAddresses(IEnumerable<string> emailAddresses) {
			if (emailAddresses == null) {
				throw new ArgumentNullException("emailAddresses");
			}
			if (AllowRecipientsDomains == null || AllowRecipientsDomains.Length == 0) {
				yield break;
			}
			foreach (var email in emailAddresses) {
				var atIndex = email.IndexOf('@');
				// An address with no '@' or starting with '@' (index 0) cannot yield a domain.
				if (atIndex <= 0) {
					yield return string.Format("Cannot parse domain from email address {0}", email);
					continue;
				}
				var domain = email.Substring(atIndex + 1);
				if (!AllowRecipientsDomains.Any(d => string.Equals(d, domain, StringComparison.OrdinalIgnoreCase))) {
					yield return string.Format("Domain {0} is not in allowed domain list {1}", domain, string.Join(", ", AllowRecipientsDomains));
				}
			}
		}
		
		[XmlIgnore]
		public bool DefaultBaseUrlForced {
			get {
				return _defaultBaseUrlForced;
			}
			
			set {
				_defaultBaseUrlForced = value;
			}
		}

		[ServerConfigurableSetting]
		public bool ValidateRecipients {
			get; set;
		} = true;
		
		[ServerConfigurableSetting]
		public bool AuthenticateOnStartup {
			get; set;
		}
		
		[XmlIgnore]
		public bool? ValidateRecipientsOverride {
			get;
			set;
		}
		
		/// <summary>
		/// An explicit override, when set, wins over the server-configurable value, which defaults
		/// to true.
		/// </summary>
		public bool ResolveValidateRecipients()
		{
			return ValidateRecipientsOverride ?? ValidateRecipients;
		}
		
		#endregion

		#region Api key
		[XmlElement(ElementName = "PersistedApiKey")]
		public string XmlPersistedApiKey { get; set; }
		
		[XmlIgnore, DependencyInjection]
		public IApiKeyStorage ApiKeyStorage {
			get {
				// Falls back to a lazily created PlainApiKeyStorage when nothing was injected.
				return apiKeyStorage ?? (apiKeyStorage = new PlainApiKeyStorage());
			}
			set {
				apiKeyStorage = value;
			}
		}
		
		string cachedPersistedApiKey;
		string cachedApiKeyDependency_UrlFragment;
		string cachedApiKeyDependency_UserName;
		string cachedApiKeyDependency_PersistedApiKey;

		private IApiKeyStorage apiKeyStorage;
		
		/// <summary>
		/// Clears the stored key, its cache, source, logout data and expiry; the user name is kept
		/// unless removeName is true.
		/// </summary>
		public void Logout(bool removeName) {
			if (removeName) {
				UserName = null;
			}
			XmlPersistedApiKey = null;
			this.ApiKeySource = ApiKeySource.None;
			cachedPersistedApiKey = null;
			
			this.ApiLogoutExternal = null;
			this.ApiLogoutUrl = null;
			this.ApiKeyExpiresData = null;
		}
		
		[XmlIgnore]
		public string PersistedApiKey {
			get {
				// Any change to the stored XML value, URL fragment or user name invalidates the
				// cache. UserName itself depends on the expiry and current time, so a forgotten
				// name also forces a fresh lookup.
				if (cachedApiKeyDependency_PersistedApiKey != XmlPersistedApiKey
				    || cachedApiKeyDependency_UrlFragment != UrlFragment
				    || cachedApiKeyDependency_UserName != UserName) {
					
					cachedPersistedApiKey = null;
				}
				
				// An empty stored value is never looked up, so the getter then returns null.
				if (cachedPersistedApiKey == null && !string.IsNullOrEmpty(XmlPersistedApiKey)) {
					cachedApiKeyDependency_PersistedApiKey = XmlPersistedApiKey;
					cachedApiKeyDependency_UserName = UserName;
					cachedApiKeyDependency_UrlFragment = UrlFragment;
					cachedPersistedApiKey = ApiKeyStorage.GetApiKey(cachedApiKeyDependency_UrlFragment, cachedApiKeyDependency_UserName, cachedApiKeyDependency_PersistedApiKey);
				}
				return cachedPersistedApiKey;
			}
			set {
				// The storage returns the form to persist in XML; clearing the cache makes the
				// next read go back through the storage.
				XmlPersistedApiKey = ApiKeyStorage.StoreApiKey(UrlFragment, UserName, value);
				cachedPersistedApiKey = null;
			}
		}
		
		[XmlIgnore]
		public string OnetimeApiKey { get; set; }
		
		[XmlIgnore]
		public bool IsNotUpdateable { get; set; }
		
		#endregion
		
		[ServerConfigurableSetting, XmlIgnore]
		public FileRequestCcRecipientsMode FileRequestCcRecipientsMode { get; set; }
		
		/// <summary>
		/// Format "d" writes the numeric value, so a member with value 2 is written as "2".
		/// </summary>
		protected static string ToXmlEnum(object value) {	
			return ((Enum)value).ToString("d");
		}
		
		static T? ParseEnum<T>(string value) where T : struct {
			T enumValue;
			// Enum.TryParse accepts member names and numeric text.
			if (Enum.TryParse(value, out enumValue)) {
				return enumValue;
			}
			
			int enumIntValue;
			if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out enumIntValue)) {
				return enumValue;
			}
			return null;
		}
		
		/// <summary>
		/// Empty or unparsable text leaves the property unchanged.
		/// </summary>
		protected static void FromXmlEnum<T>(string value, Action<T> setter) where T : struct {
			if (!string.IsNullOrEmpty(value)) {
				var enumValue = ParseEnum<T>(value);
				if (enumValue != null && setter != null) {
					setter(enumValue.Value);
				}
			}
		}
		
		protected static string ToNullableXmlEnum(object value) {
			if (value == null) {
				return null;
			}
			return ToXmlEnum(value);
		}
		
		/// <summary>
		/// Unlike FromXmlEnum, empty text sets null, and a failed parse passes its null result to
		/// the setter.
		/// </summary>
		protected static void FromNullableXmlEnum<T>(string value, Action<T?> setter) where T : struct {
			if (string.IsNullOrEmpty(value)) {
				if (setter != null) {
						setter(null);
				}
				return;
			}
			
			if (setter != null) {
				setter(ParseEnum<T>(value));
			}
		}
		
		[XmlElement(ElementName = "FileRequestCcRecipientsMode")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string FileRequestCcRecipientsModeXmlSerialized {
			get {
				return ToXmlEnum(this.FileRequestCcRecipientsMode);
			}
			
			set {
				FromXmlEnum<FileRequestCcRecipientsMode>(value, v => { this.FileRequestCcRecipientsMode = v; });
			}
		}
		
		static Uri GetRelativeUri(string relativePath) {
			Uri u;
			if (!string.IsNullOrEmpty(relativePath)
			    && Uri.TryCreate(relativePath.TrimStart('/'), UriKind.RelativeOrAbsolute, out u)) {

				return u;
			}
			return null;
		}

		static Uri ValidateUri(Uri uri) {
			if (uri == null) {
				throw new InvalidOperationException();
			}
			return uri;
		}

		/// <summary>
		/// A missing relative part returns the base, an absolute one replaces it, and otherwise the
		/// two are combined; a null base in the first or third case throws
		/// InvalidOperationException.
		/// </summary>
		static Uri CombineUri(Uri baseUri, Uri u) {
			// Accept relative 
			if (u == null) {
				return ValidateUri(baseUri);
			} else
			if (u.IsAbsoluteUri) {
				return u;
			} else {
				return new Uri(ValidateUri(baseUri), u);
			}
		}

		public static Uri GetUri(Uri uri, string relativePath) {
			if (uri == null) {
				throw new ArgumentNullException("uri");
			}
			return CombineUri(uri, GetRelativeUri(relativePath));
		}

		/// <summary>
		/// An empty base URL or one that fails to parse gives null; parse errors are only traced.
		/// </summary>
		public Uri ResolveUri() {
			try {
				if (!string.IsNullOrEmpty(DefaultBaseUrl)) {
					var up = UrlAndProtocol.Parse(DefaultBaseUrl);
					return up.ToUri();
				}
			} catch (Exception ex) {
				Utils.TraceError(string.Format(CultureInfo.InvariantCulture, "Cannot parse DefaultBaseUrl {0}: {1}", DefaultBaseUrl, ex.Message));
			}
			return null;
		}
		
		Dictionary<string, Uri> overloadedUri = new Dictionary<string, Uri>();
		
		/// <summary>
		/// Overrides match the exact relative path string; passing a null uri removes the override.
		/// </summary>
		public void RegisterUri(string relativePath, Uri uri) {
			if (relativePath == null) {
				throw new ArgumentNullException("relativePath");
			}

			if (uri == null) {
				overloadedUri.Remove(relativePath);
				return;
			}
			overloadedUri[relativePath] = uri;
		}
		
		public Uri GetUri(string relativePath) {
			if (relativePath != null && overloadedUri.ContainsKey(relativePath)) {
				return overloadedUri[relativePath];
			}
			// A null path becomes "", which GetRelativeUri turns into null, so the base URI itself
			// is returned.
			if (relativePath == null) {
				relativePath = "";
			}
			var baseUri = ResolveUri();

			// Under a filedrop base path, "message/attachments/x" is shortened to "attachments/x"
			// before combining.
			if (baseUri != null && baseUri.AbsolutePath.StartsWith("/filedrop/", StringComparison.OrdinalIgnoreCase) && relativePath.StartsWith("message/attachments/", StringComparison.OrdinalIgnoreCase)) {
				// remove prefix
				relativePath = relativePath.Substring("message/".Length);
			}
			return CombineUri(baseUri, GetRelativeUri(relativePath));
		}
	
		public string UrlFragment {
			get {
				return UrlAndProtocol.ParseInternal(DefaultBaseUrl ?? "").Fragment;
			}
		}

		[XmlIgnore, EditorBrowsable(EditorBrowsableState.Never)]
		[ServerConfigurableSetting(DefaultValue = 30)]
		public int UserNameForgetDaysThreshold {
			get; set;
		}
		
		string _userName;
		
		[ServerConfigurableSetting("user/email"), XmlIgnore]
		public string Email {
			get; set;
		}
		
		[XmlElement("Username")]
		public string UserName {
			get {
				// The name is forgotten once the key has been expired longer than the threshold,
				// e.g. 30 days past expiry; until then a blank stored name falls back to Email.
				if (ApiKeyExpiresUtc != null
				    && ApiKeyExpiresUtc.Value.Add(TimeSpan.FromDays(UserNameForgetDaysThreshold)) < DateTime.UtcNow) {
					return null;
				}
				if (!string.IsNullOrEmpty(_userName)) {
					return _userName;
				}
				return Email;
			}
			set {
				_userName = value;
			}
		}
		
		[XmlIgnore]
		public ApiKeySource ApiKeySource { get; set; }
		
		[XmlElement(ElementName = "ApiKeySource")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string ApiKeySourceXmlSerialized {
			get {
				return ToXmlEnum(this.ApiKeySource);
			}
			
			set {
				FromXmlEnum<ApiKeySource>(value, v => { this.ApiKeySource = v; });
			}
		}
	}
}

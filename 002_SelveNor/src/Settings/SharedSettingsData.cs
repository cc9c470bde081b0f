/*
 * Holds the settings for one service connection, whether persisted or supplied by the server: base
 * URL, user name, API key and its expiry, recipient domain rules and URL overrides. Several
 * properties are derived. ResolvedApiKey prefers a one-time key and withholds the stored key near
 * expiry. UserName falls back to Email and is hidden long after expiry. PersistedApiKey decodes
 * the serialized key through the pluggable key storage and caches it against the URL fragment, the
 * user name and the stored text. Enum properties are serialized as numeric strings through
 * companion string properties.
 */
using SelveNor.Settings.ValueProviders;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using SelveNor.Services;

namespace SelveNor.Settings
{
	[SerializablePortable]
	public class SharedSettingsData : ISelveNorServiceRequestSettingsData
	{
		private string defaultBaseUrl;
		/// <summary>
		/// DefaultBaseUrlForced exposes this field, and the BaseUrl attribute names it as a string,
		/// so renaming it breaks that link.
		/// </summary>
		private bool _defaultBaseUrlForced;
		private IApiKeyStorage apiKeyStorage;
		/// <summary>
		/// These four fields are the decoded key and the three inputs it was decoded from;
		/// PersistedApiKey discards the cached key when any input differs.
		/// </summary>
		private string cachedPersistedApiKey;
		private string cachedApiKeyDependency_UrlFragment;
		private string cachedApiKeyDependency_UserName;
		private string cachedApiKeyDependency_PersistedApiKey;
		private const int defaultUsernameForgetDaysThreshold = 30;

		[ServerConfigurableSetting("BaseUrl", SetDefaultValue = false, TrackIsEnforcedVarName = "_defaultBaseUrlForced")]
		public string DefaultBaseUrl
		{
			get
			{
				return defaultBaseUrl;
			}
			set
			{
				defaultBaseUrl = value;
			}
		}

		public string SyncTarget { get; set; }

		public string SyncMode { get; set; }

		public string SyncShare { get; set; }

		[ServerConfigurableSetting]
		[XmlIgnore]
		public string AutoSignInServiceUrl { get; set; }

		public string ApiLogoutUrl { get; set; }

		public bool? ApiLogoutExternal { get; set; }

		[ServerConfigurableSetting("user/api_key_expires_at")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string ApiKeyExpiresData { get; set; }

		public DateTime? ApiKeyExpiresUtc
		{
			get
			{
				if (!string.IsNullOrEmpty(ApiKeyExpiresData))
				{
					DateTime result;
					// The expiry text must match "yyyy-MM-dd HH:mm:ss" exactly and is read as UTC.
					// Any other layout yields null, the same as a missing value.
					if (DateTime.TryParseExact(ApiKeyExpiresData, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out result))
					{
						return result.ToUniversalTime();
					}
					return null;
				}
				return null;
			}
		}

		[ServerConfigurableSetting(DefaultValue = 5)]
		[XmlIgnore]
		public int ApiKeyCutOffValidityMinutes { get; set; }

		/// <summary>
		/// Dropping the expiry text makes ApiKeyExpiresUtc null. ResolvedApiKey then stops
		/// withholding the key, and UserName is no longer hidden.
		/// </summary>
		public void SuppressApiKeyExpiration()
		{
			ApiKeyExpiresData = null;
		}

		public string ResolvedApiKey
		{
			get
			{
				if (!string.IsNullOrEmpty(OnetimeApiKey))
				{
					return OnetimeApiKey;
				}
				// The stored key is withheld from ApiKeyCutOffValidityMinutes before expiry
				// onward. With a cutoff of 5 and expiry at 12:00 UTC, null is returned from 11:55.
				if (ApiKeyExpiresUtc.HasValue && ApiKeyExpiresUtc.Value.Subtract(TimeSpan.FromMinutes(ApiKeyCutOffValidityMinutes)) < DateTime.UtcNow)
				{
					return null;
				}
				return PersistedApiKey;
			}
		}

		[ServerConfigurableSetting("user/message_recipient_domains", LegacyCompatibilityData = "30200|user/recipients_domains")]
		public string[] AllowRecipientsDomains { get; set; }

		public IEnumerable<string> ValidateEmailAddresses(IEnumerable<string> emailAddresses)
		{
			// This is an iterator, so the null check and all validation run only when the result
			// is enumerated.
			if (emailAddresses == null)
			{
				throw new ArgumentNullException("emailAddresses");
			}
			// When no allowed domains are set, every address passes and nothing is yielded.
			if (AllowRecipientsDomains != null && AllowRecipientsDomains.Length != 0)
			{
				foreach (string emailAddress in emailAddresses)
				{
					int atIndex = emailAddress.IndexOf('@');
					if (atIndex <= 0)
					{
						yield return $"Cannot parse domain from email address {emailAddress}";
					}
					else
					{
						string domain = emailAddress.Substring(atIndex + 1);
						if (!AllowRecipientsDomains.Any((string d) => string.Equals(d, domain, StringComparison.OrdinalIgnoreCase)))
						{
							yield return $"Domain {domain} is not in allowed domain list {string.Join(", ", AllowRecipientsDomains)}";
						}
					}
				}
			}
		}

		[XmlIgnore]
		public bool DefaultBaseUrlForced
		{
			get
			{
				return _defaultBaseUrlForced;
			}
			set
			{
				_defaultBaseUrlForced = value;
			}
		}

		public SharedSettingsData()
		{
		}

		private bool _validateRecipients = true;
		[ServerConfigurableSetting]
		public bool ValidateRecipients
		{
			get
			{
				return _validateRecipients;
			}
			set
			{
				_validateRecipients = value;
			}
		}

		[ServerConfigurableSetting]
		public bool AuthenticateOnStartup { get; set; }

		[XmlIgnore]
		public bool? ValidateRecipientsOverride { get; set; }

		public bool ResolveValidateRecipients()
		{
			// An explicit override wins over the server setting, even when it is false.
			return ValidateRecipientsOverride ?? ValidateRecipients;
		}

		/// <summary>
		/// Per-path URL overrides that GetUri(string) checks first; keys use the default
		/// case-sensitive string comparison.
		/// </summary>
		private Dictionary<string, Uri> overloadedUri = new Dictionary<string, Uri>();

		[XmlElement(ElementName = "PersistedApiKey")]
		public string XmlPersistedApiKey { get; set; }

		[XmlIgnore]
		[DependencyInjection]
		public IApiKeyStorage ApiKeyStorage
		{
			get
			{
				// Creates PlainApiKeyStorage on the first read when none was injected, and keeps
				// it.
				return apiKeyStorage = (apiKeyStorage ?? new PlainApiKeyStorage());
			}
			set
			{
				apiKeyStorage = value;
			}
		}

		/// <summary>
		/// Clears the stored key, the key source, the cached key, the logout endpoint details and
		/// the expiry, and clears the user name only when removeName is true.
		/// </summary>
		public void Logout(bool removeName)
		{
			if (removeName)
			{
				UserName = null;
			}
			XmlPersistedApiKey = null;
			ApiKeySource = ApiKeySource.None;
			cachedPersistedApiKey = null;
			ApiLogoutExternal = null;
			ApiLogoutUrl = null;
			ApiKeyExpiresData = null;
		}

		[XmlIgnore]
		public string PersistedApiKey
		{
			get
			{
				// Any change to the stored text, the URL fragment or the user name since the last
				// decode discards the cached key.
				if (cachedApiKeyDependency_PersistedApiKey != XmlPersistedApiKey || cachedApiKeyDependency_UrlFragment != UrlFragment || cachedApiKeyDependency_UserName != UserName)
				{
					cachedPersistedApiKey = null;
				}
				// An empty stored key is never decoded, so the getter returns null for it.
				if (cachedPersistedApiKey == null && !string.IsNullOrEmpty(XmlPersistedApiKey))
				{
					cachedApiKeyDependency_PersistedApiKey = XmlPersistedApiKey;
					cachedApiKeyDependency_UserName = UserName;
					cachedApiKeyDependency_UrlFragment = UrlFragment;
					cachedPersistedApiKey = ApiKeyStorage.GetApiKey(cachedApiKeyDependency_UrlFragment, cachedApiKeyDependency_UserName, cachedApiKeyDependency_PersistedApiKey);
				}
				return cachedPersistedApiKey;
			}
			set
			{
				// The key is encoded against the current UrlFragment and UserName. If either
				// changes later, the next read decodes against the new pair.
				XmlPersistedApiKey = ApiKeyStorage.StoreApiKey(UrlFragment, UserName, value);
				cachedPersistedApiKey = null;
			}
		}

		[XmlIgnore]
		public string OnetimeApiKey { get; set; }

		[XmlIgnore]
		public bool IsNotUpdateable { get; set; }

		[ServerConfigurableSetting]
		[XmlIgnore]
		public FileRequestCcRecipientsMode FileRequestCcRecipientsMode { get; set; }

		protected static string ToXmlEnum(object value)
		{
			// The "d" format writes the underlying number, so a member with value 2 serializes as
			// "2".
			return ((Enum)value).ToString("d");
		}

		private static T? ParseEnum<T>(string value) where T : struct
		{
			T parsedValue;
			if (Enum.TryParse<T>(value, out parsedValue))
			{
				return parsedValue;
			}
			int number;
			if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out number))
			{
				return parsedValue;
			}
			// Text that neither Enum.TryParse nor the plain integer parse accepts yields null.
			return null;
		}

		protected static void FromXmlEnum<T>(string value, Action<T> setter) where T : struct
		{
			if (!string.IsNullOrEmpty(value))
			{
				T? parsed = SharedSettingsData.ParseEnum<T>(value);
				// Unparseable text leaves the property at its current value.
				if (parsed.HasValue && setter != null)
				{
					setter(parsed.Value);
				}
			}
		}

		protected static string ToNullableXmlEnum(object value)
		{
			if (value == null)
			{
				return null;
			}
			return ToXmlEnum(value);
		}

		protected static void FromNullableXmlEnum<T>(string value, Action<T?> setter) where T : struct
		{
			// For nullable enums, both empty text and unparseable text set null, unlike
			// FromXmlEnum, which skips the setter.
			if (string.IsNullOrEmpty(value))
			{
				if (setter != null)
				{
					setter(null);
				}
			}
			else if (setter != null)
			{
				T? parsed = ParseEnum<T>(value);
				setter(parsed);
			}
		}

		[XmlElement(ElementName = "FileRequestCcRecipientsMode")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string FileRequestCcRecipientsModeXmlSerialized
		{
			get
			{
				return ToXmlEnum(FileRequestCcRecipientsMode);
			}
			set
			{
				FromXmlEnum(value, delegate (FileRequestCcRecipientsMode v)
				{
					FileRequestCcRecipientsMode = v;
				});
			}
		}

		private static Uri GetRelativeUri(string relativePath)
		{
			Uri result;
			// Leading slashes are trimmed so that the path is appended under the base path instead
			// of replacing it: "/api" becomes "api".
			if (!string.IsNullOrEmpty(relativePath) && Uri.TryCreate(relativePath.TrimStart('/'), UriKind.RelativeOrAbsolute, out result))
			{
				return result;
			}
			return null;
		}

		private static Uri ValidateUri(Uri uri)
		{
			if (uri == null)
			{
				// Throws InvalidOperationException when a relative part needs a base and none
				// could be resolved.
				throw new InvalidOperationException();
			}
			return uri;
		}

		/// <summary>
		/// With no relative part the base is returned, and an absolute part replaces the base
		/// entirely.
		/// </summary>
		private static Uri CombineUri(Uri baseUri, Uri u)
		{
			if (u == null)
			{
				return ValidateUri(baseUri);
			}
			if (u.IsAbsoluteUri)
			{
				return u;
			}
			// Standard relative resolution applies: base path /app/ with api/x gives /app/api/x,
			// but base path /app gives /api/x.
			return new Uri(ValidateUri(baseUri), u);
		}

		public static Uri GetUri(Uri uri, string relativePath)
		{
			// Combines a caller-supplied base; unlike the instance overload, it ignores registered
			// overrides and the filedrop rule.
			if (uri == null)
			{
				throw new ArgumentNullException("uri");
			}
			return CombineUri(uri, SharedSettingsData.GetRelativeUri(relativePath));
		}

		public Uri ResolveUri()
		{
			try
			{
				// A parse failure is traced and ends in null, the same as an empty base URL.
				if (!string.IsNullOrEmpty(DefaultBaseUrl))
				{
					UrlAndProtocol urlAndProtocol = UrlAndProtocol.Parse(DefaultBaseUrl);
					return urlAndProtocol.ToUri();
				}
			}
			catch (Exception ex)
			{
				Utils.TraceError(string.Format(CultureInfo.InvariantCulture, "Cannot parse DefaultBaseUrl {0}: {1}", DefaultBaseUrl, ex.Message));
			}
			return null;
		}

		public void RegisterUri(string relativePath, Uri uri)
		{
			if (relativePath == null)
			{
				throw new ArgumentNullException("relativePath");
			}
			if (uri == null)
			{
				overloadedUri.Remove(relativePath);
			}
			else
			{
				overloadedUri[relativePath] = uri;
			}
		}

		public Uri GetUri(string relativePath)
		{
			// A registered override is returned as it is, bypassing the base URL.
			if (relativePath != null && overloadedUri.ContainsKey(relativePath))
			{
				return overloadedUri[relativePath];
			}
			if (relativePath == null)
			{
				relativePath = "";
			}
			Uri uri = ResolveUri();
			// Under a base path starting with /filedrop/, the "message/" prefix is dropped, so
			// message/attachments/7 resolves as attachments/7.
			if (uri != null && uri.AbsolutePath.StartsWith("/filedrop/", StringComparison.OrdinalIgnoreCase) && relativePath.StartsWith("message/attachments/", StringComparison.OrdinalIgnoreCase))
			{
				relativePath = relativePath.Substring("message/".Length);
			}
			// When no base URL resolves, this throws unless the relative path is itself an
			// absolute URI.
			return CombineUri(uri, SharedSettingsData.GetRelativeUri(relativePath));
		}

		/// <summary>
		/// The base URL without its scheme scopes key storage; a null base URL gives an empty
		/// fragment.
		/// </summary>
		public string UrlFragment => UrlAndProtocol.ParseInternal(DefaultBaseUrl ?? "").Fragment;

		[ServerConfigurableSetting(DefaultValue = 30)]
		[XmlIgnore]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public int UserNameForgetDaysThreshold { get; set; }

		[ServerConfigurableSetting("user/email")]
		[XmlIgnore]
		public string Email { get; set; }

		private string _userName;
		[XmlElement("Username")]
		public string UserName
		{
			get
			{
				// The name is hidden once UserNameForgetDaysThreshold days have passed since the
				// key expired. With 30, a key that expired 31 days ago hides it.
				if (ApiKeyExpiresUtc.HasValue && ApiKeyExpiresUtc.Value.Add(TimeSpan.FromDays(UserNameForgetDaysThreshold)) < DateTime.UtcNow)
				{
					return null;
				}
				// An empty stored name falls back to Email.
				return string.IsNullOrEmpty(_userName) ? Email : _userName;
			}
			set
			{
				_userName = value;
			}
		}

		[XmlIgnore]
		public ApiKeySource ApiKeySource { get; set; }

		[XmlElement(ElementName = "ApiKeySource")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string ApiKeySourceXmlSerialized
		{
			get
			{
				return ToXmlEnum(ApiKeySource);
			}
			set
			{
				FromXmlEnum(value, delegate (ApiKeySource v)
				{
					ApiKeySource = v;
				});
			}
		}
	}
}

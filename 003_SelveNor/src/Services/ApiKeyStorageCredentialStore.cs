/*
 * Keeps API keys in a generic credential from the CredentialStore wrapper, keyed by base URI and
 * user name. StoreApiKey saves the raw key and returns a fixed marker in its place. GetApiKey
 * loads the key only when that marker is passed back. One Credential instance is re-targeted on
 * every call and released by Dispose.
 */
using SelveNor.Services.CredentialStore;
using System;
using System.Runtime.Versioning;

namespace SelveNor.Services
{
	/// <summary>Windows API key storage class that uses the CredentialStore WinAPI</summary>
	[SupportedOSPlatform("windows")]
	public class ApiKeyStorageCredentialStore: IApiKeyStorage, IDisposable
	{
		const string MARK_PREFIX = "SELVENOR_WINAPI_V2";

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool isDisposing) {
			if (isDisposing) {
				this.credential.Dispose();
			}
		}


		readonly Credential credential =
			new Credential(null, null, null, CredentialType.Generic, PersistenceType.Enterprise);

		public string GetApiKey(string baseUri, string userName, string storedKey) {
			// Any other stored value, including the empty string, yields an empty string rather
			// than a key.
			if (storedKey == MARK_PREFIX) {
				credential.Target = LFTarget(baseUri);
				credential.Username = userName;
				credential.Load();
				return credential.Password;
			} else {
				return "";
			}
		}

		/// <summary>
		/// For baseUri "abc" the target is "SELVENOR_WINAPI_V2_abc".
		/// </summary>
		private static string LFTarget(string baseUri) {
			return MARK_PREFIX + "_" + baseUri;
		}

		public string StoreApiKey(string baseUri, string userName, string rawKey) {
			credential.Target = LFTarget(baseUri);
			credential.Username = userName;
			credential.Password = rawKey;
			credential.Save();
			return MARK_PREFIX;
		}
	}

} // end of namespace SelveNor.Services

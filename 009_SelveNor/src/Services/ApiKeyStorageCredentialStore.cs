/*
 * Keeps API keys in the Windows credential store, with one generic entry per server. StoreApiKey
 * returns a marker string, and GetApiKey reads the key back only when it is given that marker. A
 * single Credential instance is reused by every call and released on Dispose.
 */
using System;
using SelveNor.Services.CredentialStore;


namespace SelveNor.Services
{
    [SupportedOSPlatform("windows")]
    public class ApiKeyStorageCredentialStore: IApiKeyStorage, IDisposable
    {
        /// <summary>
        /// The value returned by StoreApiKey, and also the prefix of every target name.
        /// </summary>
        const string MARK_PREFIX = "SELVENOR_WINAPI_V2";
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool isDisposing)
        {
            if (isDisposing)
                credential.Dispose();
        }

        /// <summary>
        /// Target, user name and password are overwritten by each call, so concurrent calls would
        /// interfere.
        /// </summary>
        private readonly Credential credential = new Credential(null, null, null, CredentialType.Generic, PersistenceType.Enterprise);

        public string GetApiKey(string baseUri, string userName, string storedKey)
        {
            // Any other stored value returns an empty string without touching the credential
            // store.
            if (storedKey == MARK_PREFIX)
            {
                credential.Target = LFTarget(baseUri);
                credential.UserName = userName;
                credential.Load();
                return credential.Password;
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// There is one entry per server. For baseUri "X", the target is "SELVENOR_WINAPI_V2_X".
        /// </summary>
        static string LFTarget(string baseUri) => $"{MARK_PREFIX}_{baseUri}";

        /// <summary>
        /// The caller must later pass the returned marker back as storedKey to read the key.
        /// </summary>
        public string StoreApiKey(string baseUri, string userName, string rawKey)
        {
            credential.Target = LFTarget(baseUri);
            credential.UserName = userName;
            credential.Password = rawKey;
            credential.Save();
            return MARK_PREFIX;
        }
    }
}

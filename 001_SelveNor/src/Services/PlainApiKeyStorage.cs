/*
 * Keeps API keys as they are: both methods return the given key unchanged and ignore the base URI
 * and the user name.
 */
namespace SelveNor.Services
{
    class PlainApiKeyStorage : IApiKeyStorage
    {
        public string GetApiKey(string baseUri, string userName, string storedKey)
        {
            return storedKey;
        }

        public string StoreApiKey(string baseUri, string userName, string rawKey)
        {
            return rawKey;
        }
    }
}

namespace SelveNor.Services
{
    /// <summary>
    /// Describes encapsulation of methods that support secure store and get of API key
    /// </summary>
    public interface IApiKeyStorage
    {
        /// <summary>
        /// Get API key for provided service URI and userName.
        /// </summary>
        /// <param name="baseUri">service base uri</param>
        /// <param name="userName">Current Windows account user name</param>
        /// <param name="storedKey">stored API key string, stored by <see cref="StoreApiKey"/> method</param>
        /// <returns>API key or null if store mechanism failed</returns>
        string GetApiKey(string baseUri, string userName, string storedKey);

        /// <summary>
        /// Store API key for provided service URI and userName
        /// </summary>
        /// <param name="baseUri"><see cref="GetApiKey"/> method</param>
        /// <param name="userName">Current Windows account user name</param>
        /// <param name="rawKey">API key string to store</param>
        /// <returns>returns stored API key string or null</returns>
        string StoreApiKey(string baseUri, string userName, string rawKey);
    }
}

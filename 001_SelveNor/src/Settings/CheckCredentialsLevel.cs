namespace SelveNor.Settings
{
    /// <summary>
    /// describes api key verification request level
    /// </summary>
    public enum CheckCredentialsLevel
    {
        /// <summary>
        /// check for only uri information
        /// </summary>
        UriOnly = 0,

        /// <summary>
        /// check for uri and api key information
        /// </summary>
        UriAndKey = 1,
        // Names the other parts use for these values
        Personal = UriAndKey,
        Full = UriAndKey,
        Authenticated = UriAndKey,
        CheckSession = UriAndKey,
    }
}

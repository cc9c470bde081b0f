namespace SelveNor.Fta
{
    /// <summary>
    /// Describes error codes of server requests
    /// </summary>
    public enum HttpErrorCode
    {
        /// <summary>
        /// Zero; ErrorInfo.HasValue treats it as "no code".
        /// </summary>
        None = 0,

        InvalidApiKey = 1,

        NoApiKey = 2,

        InvalidUrl = 3,

        InvalidPassword = 4,

        ApiDisabled = 5,

        ResourceNotFound = 6,

        /// <summary>
        /// Initial code in GetDetailsFromErrorResponse before any specific code is found.
        /// </summary>
        UnknownError = 7,
        // Names the other parts use for these values
        Http_Unauthorized = NoApiKey,
        Forbidden = InvalidApiKey,
        AuthenticationError = InvalidPassword,
        Http_Internal_Error = UnknownError,
        WcfUnauthorized = 8,
        SERVER_SERVICE_UNAVAILABLE = 9,
    }
}

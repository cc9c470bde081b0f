namespace SelveNor.HttpHelpers
{
    ///<summary>
    ///describes request modes
    ///</summary>
    public enum RequestType
    {
        /// <summary>
        /// Passed to PrepareRequest to configure the request for that mode.
        /// </summary>
        NormalRequest = 0,

        UploadAttachments = 1,

        DownloadFile = 2,

        /// <summary>
        /// A connection probe; TryConnectLastAttempt marks the final try.
        /// </summary>
        TryConnectAttempt = 3,

        TryConnectLastAttempt = 4,
    }

    ///<summary>
    ///describes text formats
    ///</summary>
    public enum TextMode
    {
        Plaintext = 0,

        Html = 1,
    }
}

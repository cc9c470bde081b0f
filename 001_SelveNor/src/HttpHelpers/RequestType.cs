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
        // Names the other parts use for these values
        Unspecified = NormalRequest,
        GetOnly = NormalRequest,
        Upload = UploadAttachments,
        BinaryUpload = UploadAttachments,
        Download = DownloadFile,
        SwitchUrl = TryConnectAttempt,
        ForceSwitchUrl = TryConnectLastAttempt,
        OpenForReadAndWrite = 5,
        JaldeTroBasicInfo = 6,
        GetSendHashBasedOnMeta = 7,
        // 009's names for the same timeout classes (24 h, 10 s, 30 s)
        EmailUpload = UploadAttachments,
        QuickPoll = JaldeTroBasicInfo,
        Poll = GetSendHashBasedOnMeta,
    }

    ///<summary>
    ///describes text formats
    ///</summary>
    public enum TextMode
    {
        Plaintext = 0,

        Html = 1,
        // Names the other parts use for these values
        Text = Plaintext,
    }
}

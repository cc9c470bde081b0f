namespace SelveNor
{
    /// <summary>
    /// Describes values for the email recipients notification mode.
    /// </summary>
    /// <remarks>
    /// Values numbers relates to server protocol tag values.
    /// </remarks>
    public enum NotifyRecipientMode
    {
        /// <summary>
        /// do not send notifications about new files to recipients
        /// </summary>
        DoNotSend = 0,

        /// <summary>
        /// Send regular messages
        /// </summary>
        SendMessage = 1,

        /// <summary>
        /// Send secure message that could be viewed in SelveNor messaging portal
        /// </summary>
        SendSecureMessage = 2,
        // Names the other parts use for these values
        NoNotify = DoNotSend,
        None = DoNotSend,
        Always = SendMessage,
    }
}

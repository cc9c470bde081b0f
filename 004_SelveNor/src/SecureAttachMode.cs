using SelveNor.Settings;

namespace SelveNor
{
    /// <summary>
    /// RequestedByUser is the zero default. The two FromSend values differ in whether manual sends
    /// are included.
    /// </summary>
    enum SecureAttachMode
    {
        /// <summary>
        /// Invoked by ribbon or context menu button in the UI.
        /// </summary>
        RequestedByUser,

        /// <summary>
        /// Intercept Outlook native command execution, such as drag and drop or use of Menu.Tools
        /// </summary>
        InterceptedOutlookUiCommand,

        /// <summary>
        /// Processing new email when Outlook triggers Send for close to send mail event.
        /// </summary>
        FromSendInitial,

        /// <summary>
        /// Processing new email when Outlook triggers Send for close to send mail event or manual send.
        /// </summary>
        FromSendIncludeAll,

        // Name AgentAttachmentSourceSelector uses for FromSendInitial
        FromSend = FromSendInitial
    }
}

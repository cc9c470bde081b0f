using SelveNor.Settings;

namespace SelveNor
{
    /// <summary>
    /// NotExecuted is the zero default, so an unset result reads as not executed.
    /// </summary>
    enum SecureAttachActionTaken
    {
        /// <summary>
        /// No action was taken, because the process or operation did not execute.
        /// </summary>
        NotExecuted,

        /// <summary>
        /// No action was taken, because something was selected and it was determined to do nothing.
        /// </summary>
        NoAction,

        /// <summary>
        /// One or more attachments to secure upload were picked.
        /// </summary>
        SecureUpload,

        /// <summary>
        /// Closes window or aborts attach event/process and prevents attach if possible.
        /// </summary>
        Abort
    }
}

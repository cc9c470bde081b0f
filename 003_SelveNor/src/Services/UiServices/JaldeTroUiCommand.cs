namespace SelveNor.Services.UiServices
{
    /// <summary>
    /// Commands the UI can invoke.
    /// </summary>
    public enum JaldeTroUiCommand
    {
        AttachFile,
        AttachFolder,
        AttachAll,
        SecureSend,
        Resend,
        FileRequest,
        FileLink,
        Options
    }
}

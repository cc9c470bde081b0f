/*
 * Lists UI commands. The alias names share an earlier member's value, so SecureAttach,
 * SecureAttachSelect and AttachFile compare equal. A switch may list only one name per value, and
 * ToString on such a value may return any of its names.
 */
namespace SelveNor.Services.UiServices
{
    public enum JaldeTroUiCommand
    {
        AttachFile,
        AttachFolder,
        AttachAll,
        SecureSend,
        Resend,
        FileRequest,
        FileLink,
        Options,
        // Names the add-in (004) uses for these commands
        SecureAttach = AttachFile,
        SecureAttachSelect = AttachFile,
        SecureAttachFolders = AttachFolder,
        SecureAttachAll = AttachAll,
        ResendFiles = Resend,
        SecureResend = Resend,
        SendFileRequest = FileRequest,
        OpenOptions = Options,
        WebAccessGenerator = Options,
    }
}

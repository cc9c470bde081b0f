/*
 * Where an attachment request came from: a command, intercepted UI or sending.
 */
namespace SelveNor.Wcf
{
    public enum AttachmentRequestSource
    {
        SecureAttachCommand,
        InterceptedUiAttachCommand,
        SendRoutine
    }
}

/*
 * UI commands with explicit integer values from 0 to 7, so each number maps to one command.
 */
namespace SelveNor.Services.UiServices
{
    public enum JaldeTroUiCommand
    {
        AttachFile = 0,
        AttachFolder = 1,
        AttachAll = 2,
        SecureSend = 3,
        Resend = 4,
        FileRequest = 5,
        FileLink = 6,
        Options = 7,
    }
}

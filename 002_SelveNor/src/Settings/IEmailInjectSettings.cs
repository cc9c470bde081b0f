/*
 * Exposes text branding and the message-body upload mode for email injection.
 */
namespace SelveNor.Settings
{
    public interface IEmailInjectSettings
    {
        string ApplyBranding(string source);
        UploadMessageBodyMode UploadMessageBodyMode { get; }
    }
}

/*
 * Regex patterns that the response reader matches, ignoring case, against server error lines to
 * choose an error code.
 */
namespace SelveNor.Properties
{
    internal static class Settings
    {
        public const string CaptureInvalidApiKeyServerResponse = @"(invalid.+api\s+key)|(api\s+key\s+expired)";

        public const string CaptureInvalidPasswordServerResponse = @"incorrect.+password";

        public const string ErrorLocationFormatMask = "{0} @ {1} {2}";
    }
}

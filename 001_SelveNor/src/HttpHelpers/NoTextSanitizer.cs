/*
 * Sanitizes nothing: every text is returned unchanged, whatever the text mode.
 */
namespace SelveNor.HttpHelpers
{
    public class NoTextSanitizer : ITextSanitizer
    {
        public string Sanitize(string text, TextMode textMode)
        {
            return text;
        }
    }
}

namespace SelveNor.HttpHelpers
{
    ///<summary>
    ///describes object that cleans text from weird formatting
    ///</summary>
    public interface ITextSanitizer
    {
        /// <summary>
        /// textMode tells whether the text is plain text or HTML.
        /// </summary>
        string Sanitize(string text, TextMode textMode);
    }
}

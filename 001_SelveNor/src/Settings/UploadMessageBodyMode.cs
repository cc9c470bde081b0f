namespace SelveNor.Settings
{
    /// <summary>
    /// The trailing comma is allowed; order still fixes the numeric values.
    /// </summary>
    public enum UploadMessageBodyMode
    {
        AttemptHtml,
        DisableHtml,
        NoText,
        // Names the other parts use for these values
        BodyAsHtmlFile = AttemptHtml,
        BodyAsPlainFile = DisableHtml,
        DoNotUploadBody = NoText,
    }
}

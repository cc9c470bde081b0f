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
    }
}

namespace SelveNor.Settings
{
    /// <summary>
    /// Settings that control how upload content is injected into the message body.
    /// </summary>
    public interface IEmailInjectSettings
    {
        ///<summary>
        ///enums email injects
        ///</summary>
        UploadMessageBodyMode UploadMessageBodyMode { get; }

        ///<summary>
        ///Applies branding to provided string
        ///</summary>
        ///<param name="source">string to proccess</param>
        ///<returns>injected string</returns>
        string ApplyBranding(string source);
    }
}

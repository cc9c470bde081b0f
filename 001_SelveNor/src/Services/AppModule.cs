namespace SelveNor.Services
{
    /// <summary>
    /// describes applications that proccess SelveNor functionality
    /// </summary>
    public enum AppModule
    {
        /// <summary>
        /// uninformed application
        /// </summary>
        Unknown,

        /// <summary>
        /// AddIn for MSOutlook Email Client
        /// </summary>
        OutlookAddin,

        /// <summary>
        /// WAUploader used as manual attachments proccess and as MS Outlook automation agent.
        /// </summary>
        WindowsExternalUploaderAgent,
        // Names the other parts use for these values
        UploadingOutlook = OutlookAddin,
    }
}

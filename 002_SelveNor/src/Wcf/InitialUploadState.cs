namespace SelveNor.Wcf
{
    /// <summary>
    /// Determines the upload status of one or more files when adding attachments.
    /// </summary>
    public enum InitialUploadState
    {
        /// <summary>
        /// No upload is initiated, because anyway always delayed upload (and thus results in 1 file).
        /// </summary>
        None,

        /// <summary>
        /// Initial upload when adding attachment is All (all files or folder).
        /// </summary>
        All,
        
        /// <summary>
        /// Initial upload when adding attachment is for file(s), but when threshold is exeeded it is
        /// delayed to a single upload when sending the e-mail or when the upload is initiated manually.
        /// </summary>
        ThresholdExceeded
    }
}

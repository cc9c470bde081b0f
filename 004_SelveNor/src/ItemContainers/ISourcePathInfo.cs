namespace SelveNor.ItemContainers
{
    /// <summary>
    /// IsTempPath separates sandbox copies from user files. CopyTo expects an absolute destination
    /// path.
    /// </summary>
    interface ISourcePathInfo
    {
        string Path { get; }

        /// <summary>
        /// Returns true if the file path was determined to refer to a temporary file sandbox. Data added from drag drop operations is typically returned from a temporary sandbox.
        /// </summary>
        bool IsTempPath { get; }

        /// <summary>
        /// Check if the embedded path is valid and has a
        /// </summary>
        /// <returns>True if a file exist in the embedded path. False if no file or path exist.</returns>
        bool MatchesAttachment();

        /// <summary>
        /// Copy the embshed data from source to the destination.
        /// </summary>
        /// <param name="filePath">Absolute file path where to store copy.</param>
        void CopyTo(string filePath);
    }
}

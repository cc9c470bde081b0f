namespace SelveNor.FileSystem
{
    /// <summary>
    /// Represents information about weather a file has been virus scanned
    /// </summary>
    public enum AvScanStatus
    {
        /// <summary>
        /// Indicates that the file has not been scanned
        /// </summary>
        NotScanned,

        /// <summary>
        /// Indicates that the file has been scanned and contains a virus
        /// </summary>
        Infected,

        /// <summary>
        /// Indicates that the file has been scanned and does not contain a virus
        /// </summary>
        Clean
    }
}

namespace SelveNor.Fta
{
    /// <summary>
    /// Describes checksum algorithm of uploaded file
    /// </summary>
    public enum HashAlgorithm
    {
        /// <summary>
        /// Value 0, used when nothing is set.
        /// </summary>
        SHA1 = 0,

        SHA256 = 1,
    }
}

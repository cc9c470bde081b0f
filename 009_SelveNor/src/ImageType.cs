namespace SelveNor
{
    /// <summary>
    ///   Describes actual type of image stored in the file.
    /// </summary>
    public enum ImageType
    {
        /// <summary>
        ///   Not an image (i.e. file data doesn't match CRC for known image types).
        /// </summary>
        Unknown,
        /// <summary>
        ///   File is an icon file.
        /// </summary>
        Icon,
        /// <summary>
        ///   File is of other image type (i.e. PNG, BMP, JPEG etc.)
        /// </summary>
        BitmapImage
    }
}

namespace SelveNor.Fta
{
    ///<summary>
    ///describes service that resolves mime types
    ///</summary>
    public interface IMimeDatabase
    {
        /// <summary>
        /// Maps a file extension to a MIME type string.
        /// </summary>
        string GetMimeTypeByExtension(string fileExtension);

        string GetMimeTypeByFilePath(string filePath);
    }
}

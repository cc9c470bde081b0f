/*
 * Delegate shape that takes a file path and returns a bool; IUploadInterface holds one.
 */
namespace SelveNor.Fta
{
    public delegate bool CancelUploadHandler(string filePath);
}

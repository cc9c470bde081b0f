/*
 * Upload states of an item, with explicit numeric values zero to four.
 */
namespace SelveNor.Uploads
{
    public enum UploadingState
    {
        NotUploaded = 0,
        InProgress = 1,
        Uploaded = 2,
        Canceled = 3,
        Zipped = 4
    }
}

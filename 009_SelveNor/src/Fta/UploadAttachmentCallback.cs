/*
 * Callback shape that receives a file position record and upload statistics and returns nothing.
 */
namespace SelveNor.Fta
{
    public delegate void UploadAttachmentCallback(FilePositionInfo fileInfo, UploadStatistics statistics);
}

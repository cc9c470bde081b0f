/*
 * Callback receiving a file's position info and the upload statistics.
 */
namespace SelveNor.Fta
{
    public delegate void UploadAttachmentCallback(FilePositionInfo fileInfo, UploadStatistics statistics);
}

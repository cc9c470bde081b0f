/*
 * Status of an upload session regarding its send info and batch.
 */
namespace SelveNor.Wcf
{
    public enum UploadStatusSessionStatus
    {
        NoSendInfo,
        HasSendInfo,
        BatchSent,
        BatchError
    }
}

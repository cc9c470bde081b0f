/*
 * Upload session state keyed by source file path: list, create or pick sessions, record attempts
 * with optional chunk info, update sessions, and drop cached info or attachments.
 */
namespace SelveNor.Fta
{
    public interface IUploadAttachmentState
    {
        UploadAttachmentSession[] GetAllSessions(string sourceFilePath);

        UploadAttachmentSession CreateNewSession(string sourceFilePath);

        UploadAttachmentSession PickOrCreateSession(string sourceFilePath, string fileAlias, bool includeFinished);

        void DropCachedInfo(string sourceFilePath);

        void RecordUploadAttempt(UploadAttachmentSession session, ChunkInfoElement? chunkInfo);

        void UpdateSession(UploadAttachmentSession session);

        void DropAttachment(string attachmentId);
    }
}

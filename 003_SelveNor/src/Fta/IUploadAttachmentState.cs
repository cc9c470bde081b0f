/*
 * Contract for keeping upload sessions per source file path: listing, creating or picking
 * sessions, recording chunk attempts, updating sessions and dropping cached info or attachments.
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

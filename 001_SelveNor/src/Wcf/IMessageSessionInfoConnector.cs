/*
 * Exposes an upload session that can be fetched, tested for and dropped, and whose files and
 * resend entries can be added or removed; callers must dispose it.
 */
using System;

namespace SelveNor.Wcf
{
    public interface IMessageSessionInfoConnector : IDisposable
    {
        UploadSessionInfo GetSession(bool createSession);

        bool HasSession();

        void DropSession();

        void AddFile(FileSourceInfo file);

        void RemoveFile(FileSourceInfo file);

        void AddResend(ResendFileInfo fileInfo);

        void RemoveResend(ResendFileInfo fileInfo);
    }
}

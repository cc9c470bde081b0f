using System;

namespace SelveNor.Wcf
{
    /// <summary>
    /// Session data comes from one of two sessions; a message session or a new isolated session.
    /// This interface abstracts away the differences between the two sessions.
    /// </summary>
    public interface IMessageSessionInfoConnector : IDisposable
    {
        /// <summary>
        /// With createSession false, a missing session may yield no session; check HasSession
        /// first.
        /// </summary>
        UploadSessionInfo GetSession(bool createSession);
        bool HasSession();
        void DropSession();

        void AddFile(FileSourceInfo file);
        void RemoveFile(FileSourceInfo file);
        void AddResend(ResendFileInfo fileInfo);
        /// <summary>
        /// Each Add method has a matching Remove, so callers can undo their own additions.
        /// </summary>
        void RemoveResend(ResendFileInfo fileInfo);
    }
}

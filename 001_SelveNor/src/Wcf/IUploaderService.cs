/*
 * Defines the WCF upload-agent contract: it inherits every dialog operation of IUploaderServiceUI
 * and adds operations to start uploads for a session, query, cancel and trim them, remove or sync
 * attachments, send the message, validate recipients, check the client version and create file
 * links or file requests. IUploaderServiceCallback separately declares a one-way status notice and
 * three attachment operations keyed by a session Guid and a string id.
 */
using System;
using System.ServiceModel;
using SelveNor.Uploads;

namespace SelveNor.Wcf 
{
    /// <summary>
    /// Namespace and Name fix the contract's identity on the wire, so changing either breaks
    /// clients built against the current values.
    /// </summary>
    [ServiceContract(Namespace = "https://selvenor.com/wcf/windows", Name = "IUploaderService")]
    public interface IUploaderService : IUploaderServiceUI
    {
        [OperationContract]
        void Ping();

        [OperationContract]
        Guid[] UploadAttachments(SessionInfo sessionInfo, FileSourceInfo[] files, ResendFileInfo[] resendFiles);

        [OperationContract]
        Guid[] Upload(UploadSessionInfo sessionInfo);

        [OperationContract]
        UploadInitializedStatusFile[] UploadAttachmentsWithStatus(SessionInfo sessionInfo, FileSourceInfo[] files, ResendFileInfo[] resendFiles);

        [OperationContract]
        Guid CreateFileLinkSession(FileSourceInfo[] files, object argument);

        [OperationContract]
        string CreateFileLinkUrl(CreateFileLinkParameters parameters);

        [OperationContract]
        void CancelUpload(Guid[] elementIds);

        [OperationContract]
        void CancelSessions(Guid[] sessionIds);

        /// <summary>
        /// MessageParameter keeps the wire name sessionIDs, so renaming the C# parameter does not
        /// change the message.
        /// </summary>
        [OperationContract]
        UploadStatusSession[] QuerySessionStatus([MessageParameter(Name = "sessionIDs")] Guid[] sessionIds);

        /// <summary>
        /// One-way: the caller gets no reply and no fault back, so a failure inside RefreshInfo is
        /// not seen by it.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void RefreshInfo();

        [OperationContract]
        void RemoveAttachments(RemoveAttachmentsRequest request);

        [OperationContract]
        void TrimSessionAttachments(Guid sessionId, Guid[] elementIds);

        /// <summary>
        /// msgInfo is the wire name for messageInfo, fixed by MessageParameter, so the C# name can
        /// change freely.
        /// </summary>
        [OperationContract]
        bool SendMessage(Guid sessionId, [MessageParameter(Name = "msgInfo")] SendMessageInfo messageInfo, UploadOptions uploadOptions, bool actualSendEmail);

        [OperationContract]
        bool SynchronizeAttachments(Guid sessionId, FileSourceInfo[] files, ResendFileInfo[] fullListOfAttachments);

        [OperationContract]
        bool SendMessageAndWait(Guid sessionId, FileSourceInfo[] fileSources, ResendFileInfo[] fullListOfAttachments, SendMessageInfo messageInfo, UploadOptions uploadOptions, bool actualSendEmail);

        [OperationContract]
        string[] ValidateRecipients(string[] recipients);

        [OperationContract]
        string VerifyVersion(string clientVersion, string parameters);

        [OperationContract]
        void TerminateAgent();

        [OperationContract]
        string CreateFileRequest(FileRequestParameters fileRequestParameters, NativeWindowInfo ownerWindow);

    }

    public interface IUploaderServiceCallback
    {
        /// <summary>
        /// One-way, so the sender does not block while the receiver handles each status change.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void NotifyStatusChanged(UploadStatusFile currentFile);

        [OperationContract]
        void OpenAttachment(Guid sessionId, string id);

        [OperationContract]
        void DeleteAttachment(Guid sessionId, string id);

        [OperationContract]
        string SaveAttachmentToDisk(Guid sessionId, string id);
    }
}

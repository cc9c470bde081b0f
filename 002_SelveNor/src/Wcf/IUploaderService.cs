/*
 * Defines the WCF contracts between a client and the uploader service. IUploaderServiceUI holds
 * the dialog operations, IUploaderService adds pinging, uploads, session queries and cancelling,
 * attachment trimming, message sending, recipient validation, version checks and file requests,
 * and IUploaderServiceCallback is the channel the service uses to call back into the client.
 * Because IUploaderService names that callback contract, a client must connect over a duplex
 * binding and supply a callback implementation. Operations marked one-way return no reply, so
 * their callers get neither a result nor a fault back from the service.
 */
using System;
using System.ServiceModel;

namespace SelveNor.Wcf
{
    [ServiceContract]
    public interface IUploaderServiceUI
    {
        [OperationContract]
        bool ShowInterface();

        [OperationContract]
        void DisplayConfigDialog(NativeWindowInfo ownerWindow, bool inSync);

        [OperationContract]
        FileSourceInfo[] DisplayOpenFileDialog(OpenFileDialogRequest request);

        [OperationContract]
        ResendFileInfo[] DisplaySelectFilesResend(SelectFilesResendRequest request);

        [OperationContract]
        ManageAttachmentsResponse DisplayManageAttachments(ManageAttachmentsRequest request);

        [OperationContract]
        void DisplayInjectUrl(InjectUrlRequest request);

        [OperationContract]
        CustomizeDialogResponse DisplayCustomizePreferences(CustomizeDialogRequest request);

        [OperationContract]
        NativeWindowInfo DisplayUploadProgressDialog(NativeWindowInfo parentWindow, UploadFilterOptions options);

        [OperationContract]
        void CloseAllDialogs(NativeWindowInfo parentWindow);
    }

    /// <summary>
    /// CallbackContract ties this service to IUploaderServiceCallback, so the service can invoke
    /// client methods over the same connection.
    /// </summary>
    [ServiceContract(CallbackContract = typeof (IUploaderServiceCallback))]
    public interface IUploaderService : IUploaderServiceUI
    {
        [OperationContract]
        void Ping();

        /// <summary>
        /// Takes the same inputs as UploadAttachmentsWithStatus, but returns bare ids instead of
        /// initialized per-file status.
        /// </summary>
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
        /// MessageParameter fixes the wire name as sessionIDs, so the C# parameter name can change
        /// without breaking the message format.
        /// </summary>
        [OperationContract]
        UploadStatusSession[] QuerySessionStatus([MessageParameter(Name="sessionIDs")]Guid[] sessionIds);

        /// <summary>
        /// One-way, so the caller continues at once and learns nothing of the outcome.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void RefreshInfo();

        [OperationContract]
        void RemoveAttachments(RemoveAttachmentsRequest request);

        [OperationContract]
        void TrimSessionAttachments(Guid sessionId, Guid[] elementIds);
        
        /// <summary>
        /// The message info travels under the wire name msgInfo.
        /// </summary>
        [OperationContract]
        bool SendMessage(Guid sessionId, [MessageParameter(Name = "msgInfo")]SendMessageInfo messageInfo, UploadOptions uploadOptions, bool actualSendEmail);

        [OperationContract]
        bool SynchronizeAttachments(Guid sessionId, FileSourceInfo[] files, ResendFileInfo[] fullListOfAttachments);

        [OperationContract]
        bool SendMessageAndWait(Guid sessionId, ResendFileInfo[] fullListOfAttachments, SendMessageInfo messageInfo, UploadOptions uploadOptions, bool actualSendEmail);
        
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
        /// One-way, so the service does not wait for the client to handle each status push.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void NotifyStatusChanged(UploadStatusFile currentFile);

        [OperationContract]
        void OpenAttachment(Guid sessionId, string id);

        [OperationContract]
        void DeleteAttachment(Guid sessionId, string id);

        /// <summary>
        /// Request-reply, unlike the status notification, so the service waits for the string the
        /// client returns.
        /// </summary>
        [OperationContract]
        string SaveAttachmentToDisk(Guid sessionId, string id);
    }

}

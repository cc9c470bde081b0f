using System.Xml.Serialization;

namespace SelveNor.Uploads
{
    /// <summary>
    /// These enums have no explicit values, so reordering members changes their numeric values on
    /// the wire and in any stored data.
    /// </summary>
    public enum FileUploadVerificationResult
    {
        NonVerified,

        LocalNotAvailable,

        MatchOk,

        DifferentContent,
        // Names the other parts use for these values
        OutdatedRetry,
    }

    public enum UploadingState
    {
        NotUploaded,

        InProgress,

        Uploaded,

        Canceled,

        /// <summary>
        /// Listed after Canceled; adding members before it would shift its value.
        /// </summary>
        Zipped,
        // Names the other parts use for these values
        ReadyToStart = NotUploaded,
        Pending = NotUploaded,
        Queued = NotUploaded,
        Busy = InProgress,
        Uploading = InProgress,
        FinishedSuccessfully = Uploaded,
        Succeeded = Uploaded,
        Done = Uploaded,
        Completed = Uploaded,
        UploadFinished = Uploaded,
        FinishedInError = 5,
        Error = FinishedInError,
        FinishedWithFallback,
        // The main window's name for a file packed into the session's zip (SessionElement sets FinishedWithFallback).
        ZipPending = FinishedWithFallback,
        UploadaedAndWaitingForResponse,
        UploadaedOkWithWarning,
    }
}

namespace SelveNor.Wcf
{
    public enum NotificationIcon
    {
         Information, Warning, Error
    }

    public enum DialogAfterUpload
    {
        NoDialog, SendEmail, CreateFileLink,
        // Names the other parts use for these values
        NeverShow = NoDialog,
        Always = 3,
        No = NoDialog,
        Yes = Always,
        IfErrors = 4,
    }

    public enum AttachmentRequestSource
    {
        SecureAttachCommand,
        InterceptedUiAttachCommand,
        SendRoutine,
        // Names the other parts use for these values
        OutlookAttachFile = InterceptedUiAttachCommand,
        OutlookSendOrAppointment = SendRoutine,
        Unknown,
        Service,
    }

    /// <summary>
    /// Threshold state sits between none and all; keep the member order stable for serialized
    /// values.
    /// </summary>
    public enum InitialUploadState
    {
        None,
        All,
        ThresholdExceeded,
        // Names the other parts use for these values
        AttachOnly = None,
        AttachAndUpload = All,
    }
    
    /// <summary>
    /// The Batch values describe the outcome after send info exists.
    /// </summary>
    public enum UploadStatusSessionStatus
    {
        NoSendInfo,
        HasSendInfo,
        BatchSent,
        BatchError,
        // Names the other parts use for these values
        Initial = NoSendInfo,
        Completed = BatchSent,
    }

    public enum CustomizePreferencesSource
    {
        Undefined,
        DownloadCount,
        ExpirationDate,
        // Names the other parts use for these values
        PasteFiles,
        DragAndDrop,
    }
}

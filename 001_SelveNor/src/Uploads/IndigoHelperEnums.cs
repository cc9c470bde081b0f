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

        DifferentContent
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
        Zipped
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
        NoDialog, SendEmail, CreateFileLink
    }

    public enum AttachmentRequestSource
    {
        SecureAttachCommand,
        InterceptedUiAttachCommand,
        SendRoutine
    }

    /// <summary>
    /// Threshold state sits between none and all; keep the member order stable for serialized
    /// values.
    /// </summary>
    public enum InitialUploadState
    {
        None,
        All,
        ThresholdExceeded
    }
    
    /// <summary>
    /// The Batch values describe the outcome after send info exists.
    /// </summary>
    public enum UploadStatusSessionStatus
    {
        NoSendInfo,
        HasSendInfo,
        BatchSent,
        BatchError
    }

    public enum CustomizePreferencesSource
    {
        Undefined,
        DownloadCount,
        ExpirationDate
    }
}

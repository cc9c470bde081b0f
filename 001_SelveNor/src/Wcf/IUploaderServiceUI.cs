/*
 * Declares the dialog operations of the upload service: settings, file picking, resend selection,
 * attachment management, URL injection, preference customizing, a progress dialog, closing dialogs
 * and notifications. None sets IsOneWay, so every call is request-reply and the caller waits until
 * it returns.
 */
using System.ServiceModel;

namespace SelveNor.Wcf 
{
    [ServiceContract]
    public interface IUploaderServiceUI
    {

        [OperationContract]
        bool ShowInterface();

        [OperationContract]
        void DisplayConfigDialog(NativeWindowInfo ownerWindow, DisplayConfigRequest request);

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

        /// <summary>
        /// Returns the progress dialog's native window info, the same type CloseAllDialogs and
        /// DisplayNotification take as parentWindow.
        /// </summary>
        [OperationContract]
        NativeWindowInfo DisplayUploadProgressDialog(NativeWindowInfo parentWindow, UploadFilterOptions options);

        [OperationContract]
        void CloseAllDialogs(NativeWindowInfo parentWindow);

        [OperationContract]
        void DisplayNotification(NativeWindowInfo parentWindow, NotificationIcon icon, string message);
        
    }
}

using System.Linq;
using System.Windows.Forms;
using SelveNor.Wcf;

namespace SelveNor.AttachmentSelector
{
    /// <summary>
    /// One attachment offered to the user for a secure upload: Id is its position, Key its record key.
    /// </summary>
    public class TransferAttachmentInfo
    {
        public int Id { get; set; }

        public string Key { get; set; }

        public long FileLength { get; set; }

        public string FileName { get; set; }
    }

    /// <summary>
    /// Lets the user pick the attachments to secure at send, in the agent's manage-attachments dialog.
    /// </summary>
    internal class UploaderVisualAttachmentSelector : IVisualAttachmentSelector
    {
        public bool CancelAllowed { get; set; }

        public bool CancelRequested { get; private set; }

        public TransferAttachmentInfo[] SelectAttachments(IWin32Window parentWindow, TransferAttachmentInfo[] input, bool showSettings)
        {
            var request = new ManageAttachmentsRequest
            {
                ParentWindow = parentWindow.ToNativeWindowInfo(),
                UnsecuredAttachments = input.Select(a => new AttachmentSourceInfo
                {
                    ComId = a.Key,
                    FileName = a.FileName,
                    FileLength = a.FileLength,
                }).ToArray(),
                RequestSource = AttachmentRequestSource.OutlookSendOrAppointment,
                InitialUploadState = InitialUploadState.AttachOnly,
                ShowSettings = showSettings,
            };
            var task = UploaderExecutor.ExecuteWithUploaderAndRethrow(s => ((IUploaderServiceUI)s).DisplayManageAttachments(request));
            BasicFormUtils.ExecuteTaskAndWait(task, parentWindow, true);
            var response = task.Result;
            if (response == null || response.CancelAction)
            {
                CancelRequested = CancelAllowed;
                return null;
            }

            if (response.UploadAll)
            {
                return input;
            }

            // An entry answered is matched back by its key, else by name and length.
            return (response.UploadAttachments ?? new AttachmentSourceInfo[0])
                .Select(a => input.FirstOrDefault(i => !string.IsNullOrEmpty(a.ComId) && i.Key == a.ComId)
                             ?? input.FirstOrDefault(i => i.FileName == a.FileName && i.FileLength == a.FileLength))
                .Where(a => a != null)
                .ToArray();
        }
    }
}

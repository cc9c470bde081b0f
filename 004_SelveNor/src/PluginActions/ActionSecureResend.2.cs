/*
 * Resends files that were already uploaded. It collects the attachment ids of the item's existing
 * secure attachments and asks the uploader service to show a resend picker while a non-cancellable
 * wait dialog runs over the item's window. For each picked file it adds a secure attachment marked
 * as finished and resending. The signature marker is placed before those attachments are created,
 * and only when at least one file was picked.
 */
using System.Linq;
using SelveNor.ItemContainers;
using SelveNor.OutlookSignatures;
using SelveNor.Settings;
using SelveNor.Uploads;
using SelveNor.Wcf;

namespace SelveNor.PluginActions
{
    internal class ActionSecureResend
    {
        private readonly ActionServices _actionServices;
        private readonly ISettingsProvider _settingsProvider;

        public ActionSecureResend(ActionServices actionServices, ISettingsProvider settingsProvider)
        {
            _actionServices = actionServices;
            _settingsProvider = settingsProvider;
        }

        public void FireSecureResend(IOutlookItemContext wrapper)
        {
            // The item window's native handle goes into the request as a 64-bit value and also
            // serves as the owner of the wait dialog.
            var hwnd = _actionServices.HostInfo.GetWindowHandle(wrapper.WindowContext.ComWindow);
            var parameters = new SelectFilesResendRequest
            {
                               WindowInfo = new NativeWindowInfo
                                {
                                    Handle = hwnd.ToInt64()
                                }
                        };
            using (var wrapperItem = this._actionServices.ItemWrapperFactory.WrapFromContext(wrapper))
            {
                if (wrapperItem != null)
                {
                    using (var paxElements = wrapperItem.CreateSecureAttachmentWorker())
                    {
                        // Attachments whose upload status has no id yet are left out.
                        parameters.CurrentAttachments = paxElements.GetSecureAttachments()
                            .Select(a => a.UploadStatus.AttachmentId).Where(id => !string.IsNullOrEmpty(id)).ToArray();

                        // A session id is sent only when there are current attachments; otherwise
                        // SessionId keeps its default.
                        if (parameters.CurrentAttachments.Any())
                            parameters.SessionId = paxElements.PickSessionId();

                        var task = this._actionServices.UploadFileProcessor
                            .ExecuteWithUploader<ResendFileInfo[]>(
                                s => ((IUploaderServiceUI)s).DisplaySelectFilesResend(parameters));

                        using (var waitDialog = BasicFormUtils.CreateWaitDialog())
                        {
                            // The wait dialog is tied to the uploader task and shown modally over
                            // the item's window.
                            waitDialog.SetCompleted(new TaskWaitNonCancellable(task));
                            waitDialog.ShowDialog(BasicFormUtils.WindowFromHandle(hwnd));
                        }

                        // A faulted or unfinished task, or an empty result, leaves the item
                        // untouched.
                        if (task.IsCompleted && !task.IsFaulted)
                        {
                            if (task.Result != null && task.Result.Any())
                            {
                                var signService = new OutlookSignatureService(this._settingsProvider.CurrentSettings);
                                // The session id taken from paxElements names the marker div in
                                // the body.
                                signService.MarkSignaturePosition(wrapperItem, paxElements);

                                foreach (var selectedItem in task.Result)
                                {
                                    paxElements.CreateSecureAttachment(
                                        new UploadStatusFile()
                                        {
                                            AttachmentId = selectedItem.AttachmentId,
                                            FileName = selectedItem.Alias,
                                            State = UploadingState.UploadFinished,
                                            IsResending = true
                                        });
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}

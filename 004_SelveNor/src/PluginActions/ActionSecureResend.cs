/*
 * Lets the user re-send files that already have attachment ids and records them as secure
 * attachments on the current item. FireSecureResend gathers the item's existing attachment ids,
 * runs the uploader's resend dialog as a task behind a modal wait dialog, and on a non-empty
 * result marks the signature position and adds one completed, resending attachment per returned
 * file. The wait dialog, attachment worker and item wrapper are disposed in reverse order of
 * creation.
 */
using System.Linq;
using SelveNor.ItemContainers;
using SelveNor.Settings;
using SelveNor.Wcf;
using SelveNor.OutlookSignatures;
using SelveNor.OutlookModel;
using SelveNor.Uploads;

namespace SelveNor.PluginActions
{
    internal class ActionSecureResend
    {
        readonly ActionServices _actionServices;
        readonly ISettingsProvider _settingsProvider;

        public ActionSecureResend(ActionServices actionServices, ISettingsProvider settingsProvider)
        {
            this._actionServices = actionServices;
            _settingsProvider = settingsProvider;
        }

        public void FireSecureResend(IOutlookItemContext wrapper)
        {
            // The same handle is passed to the uploader request and used as the wait dialog's
            // owner.
            var windowHandle = _actionServices.HostInfo.GetWindowHandle(wrapper.WindowContext.ComWindow);
            var parameters = new SelectFilesResendRequest
            {
                WindowInfo = new NativeWindowInfo() {Handle = windowHandle.ToInt64()}
            };

            using (var outlookItemWrapper = _actionServices.ItemWrapperFactory.WrapFromContext(wrapper))
            {
                if (outlookItemWrapper != null)
                {
                    using (var secureAttachmentWorker = outlookItemWrapper.CreateSecureAttachmentWorker())
                    {
                        // Only attachments whose upload status has an id are reported; entries
                        // without one are left out.
                        parameters.CurrentAttachments = secureAttachmentWorker.GetSecureAttachments()
                            .Select(a => a.UploadStatus.AttachmentId)
                            .Where(id => !string.IsNullOrEmpty(id))
                            .ToArray();

                        if (parameters.CurrentAttachments.Any()) // create new session as Request-Handler does
                        {
                            parameters.SessionId = secureAttachmentWorker.PickSessionId();
                        }

                        // The request goes through the uploader service cast to
                        // IUploaderServiceUI; the task's result lists the files chosen for
                        // resending.
                        var task = _actionServices.UploadFileProcessor.ExecuteWithUploader(
                            s => ((IUploaderServiceUI)s).DisplaySelectFilesResend(parameters));

                        using (var dlg = BasicFormUtils.CreateWaitDialog())
                        {
                            // The wait dialog blocks until the task finishes and offers no cancel.
                            dlg.SetCompleted(new TaskWaitNonCancellable(task));
                            dlg.ShowDialog(BasicFormUtils.WindowFromHandle(windowHandle));
                        }

                        // Result is read only after the task completed without fault, and the item
                        // is left untouched when no files came back; the marker goes in before the
                        // new attachments are created.
                        if (task.IsCompleted && !task.IsFaulted && task.Result != null && task.Result.Any())
                        {
                            var signatureService = new OutlookSignatureService(_settingsProvider.CurrentSettings);

                            signatureService.MarkSignaturePosition(outlookItemWrapper, secureAttachmentWorker);

                            foreach (var fileInfo in task.Result)
                            {
                                // Entries are created directly in the Completed state with
                                // IsResending set, keeping the returned AttachmentId and using
                                // Alias as the file name.
                                secureAttachmentWorker.CreateSecureAttachment(new UploadStatusFile
                                {
                                    AttachmentId = fileInfo.AttachmentId,
                                    FileName = fileInfo.Alias,
                                    State = UploadingState.Completed,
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

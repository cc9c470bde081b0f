/*
 * Runs the attachment source selection for an item and, when the outcome is secure upload, uploads
 * the picked files to that item. The selector decides which action was taken; this class acts only
 * on SecureUpload and always returns the selector's decision, even when no files were picked or no
 * item could be wrapped.
 */
using System.Linq;
using SelveNor.ActiveItemProcessing;
using SelveNor.ItemContainers;
using SelveNor.Settings;

namespace SelveNor.PluginActions
{
    internal class ActionRunSecureAttach
    {
        readonly ActionServices _actionServices;
        private readonly ActiveItemAttachmentProcessor _activeItemAttachmentProcessor;

        public ActionRunSecureAttach(ActionServices actionServices, ActiveItemAttachmentProcessor activeItemAttachmentProcessor)
        {
            _actionServices = actionServices;
            _activeItemAttachmentProcessor = activeItemAttachmentProcessor;
        }

        public SecureAttachActionTaken RunSecureAttach(IOutlookItemContext context, AttachFilesMode attachMode, SecureAttachMode attachContext)
        {
            var attachmentSelector = _actionServices.AttachmentSourceSelector;

            attachmentSelector.Execute(context, attachMode, attachContext);

            var takenAction = attachmentSelector.TakeAction;

            if (takenAction == SecureAttachActionTaken.SecureUpload)
            {
                // The sources are materialized once; a null or empty selection skips the upload.
                var fileUploadPaths = attachmentSelector.SelectedFileSources()?.ToArray();
                if (fileUploadPaths is { Length: > 0 })
                {
                    // The wrapper is disposed when the enclosing if block ends, after the upload
                    // call returns.
                    using var itemWrapper = _actionServices.ItemWrapperFactory.WrapFromContext(context);

                    if (itemWrapper != null)
                    {
                        // only for InterceptedOutlookUiCommand mode,
                        // because for a request handler the secure attachments are already registered within the request
                        if (attachContext == SecureAttachMode.InterceptedOutlookUiCommand)
                        {
                            // Each selected path becomes a file-backed attachment for the active
                            // item processor, sent with direct upload.
                            var filesToUpload = fileUploadPaths.Select(f => new FileSourceAttachment(new System.IO.FileInfo(f.FilePath))).ToArray();
                            _activeItemAttachmentProcessor.UploadFiles(itemWrapper, filesToUpload, useDirectUpload: true);
                        }
                        else
                        {
                            _actionServices.UploadFileProcessor.RunSecureAttach(itemWrapper, fileUploadPaths, true);
                        }
                    }
                }
            }

            return takenAction;
        }
    }
}

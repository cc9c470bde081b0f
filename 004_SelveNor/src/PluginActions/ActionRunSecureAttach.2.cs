/*
 * Runs the secure-attach command. The attachment source selector runs first and decides the
 * action. Only a SecureUpload result with at least one selected source leads to an upload on the
 * wrapped item. Commands intercepted from Outlook's own UI go through the active-item attachment
 * processor with plain file paths, while other commands go to the upload file processor with full
 * source info. The selector's decision is returned in every case.
 */
using System.Linq;
using SelveNor.ActiveItemProcessing;
using SelveNor.ItemContainers;
using SelveNor.Wcf;

namespace SelveNor.PluginActions
{
    internal class ActionRunSecureAttach
    {
        private readonly ActionServices _actionServices;
        private readonly ActiveItemAttachmentProcessor _activeItemAttachmentProcessor;

        public ActionRunSecureAttach(ActionServices actionServices, ActiveItemAttachmentProcessor activeItemAttachmentProcessor)
        {
            this._actionServices = actionServices;
            _activeItemAttachmentProcessor = activeItemAttachmentProcessor;
        }

        public SecureAttachActionTaken RunSecureAttach(IOutlookItemContext context, AttachFilesMode attachMode,
            SecureAttachMode attachContext)
        {
            var attachmentSourceSelector = this._actionServices.AttachmentSourceSelector;
            attachmentSourceSelector.Execute(context, attachMode, attachContext);
            // TakeAction and SelectedFileSources are read after Execute. The no-op selector that
            // ActionServices holds before HostInfo is set always reports NoAction.
            var actionTaken = attachmentSourceSelector.TakeAction;
            if (actionTaken == SecureAttachActionTaken.SecureUpload)
            {
                var selectedFileSources = attachmentSourceSelector.SelectedFileSources()?.ToArray();
                if (selectedFileSources != null && selectedFileSources.Length != 0)
                {
                    // The wrapper is disposed after the upload call. A null wrapper means nothing
                    // is uploaded, yet SecureUpload is still returned.
                    using (var wrapper = this._actionServices.ItemWrapperFactory.WrapFromContext(context))
                    {
                        if (wrapper != null)
                        {
                            if (attachContext == SecureAttachMode.InterceptedOutlookUiCommand)
                            {
                                var selectedFilesPaths = selectedFileSources.Select(f => f.FilePath).ToArray();
                                _activeItemAttachmentProcessor.UploadFiles(wrapper, selectedFilesPaths, true);
                            }
                            else
                            {
                                this._actionServices.UploadFileProcessor.RunSecureAttach(wrapper, selectedFileSources, true);
                            }
                        }
                    }
                }
            }
            return actionTaken;
        }
    }
}

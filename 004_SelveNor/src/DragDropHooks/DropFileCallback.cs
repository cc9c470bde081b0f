/*
 * Receives files dropped on a window and passes them, with the COM object given at construction,
 * to the attachment processor for secure upload. When the processor reports CanBeActivated, the
 * AgentMaxFilesToDrop setting caps the number of files.
 */
using System.Collections.Generic;
using System.Linq;
using SelveNor.ActiveItemProcessing;
using SelveNor.ItemContainers;
using SelveNor.Settings;

namespace SelveNor.DragDropHooks
{
    internal class DropFileCallback : IDropTargetCallback
    {
        private readonly object _comObject;
        private readonly ActiveItemAttachmentProcessor _processor;

        [DependencyInjection]
        public ISettingsProvider SettingsProvider { get; set; }

        public DropFileCallback(object comObject, ActiveItemAttachmentProcessor attachmentProcessor)
        {
            _comObject = comObject;
            _processor = attachmentProcessor;
            ClassFactory.Instance.Buildup(this, false); // this calls this SettingsProvider property injection
        }

        public bool CanProcessDropFiles => true;

        public bool ProcessDropFiles(IEnumerable<IOutlookAttachmentSource> files)
        {
            if (files == null)
                return false;

            var localFiles = files;
            // The same flag is passed inverted as the processor's last argument.
            bool limitedActivation = _processor.CanBeActivated;
            if (limitedActivation)
            {
                // A missing provider, settings object or value leaves the files uncapped; for
                // example, a limit of 5 with 8 files uploads the first 5.
                int? limit = SettingsProvider?.CurrentSettings?.AgentMaxFilesToDrop;
                if (limit.HasValue)
                    localFiles = localFiles.Take(limit.Value);
            }
            IOutlookAttachmentSource[] toUpload = localFiles.ToArray();

            // An empty result, including one from a limit of 0, returns false without calling the
            // processor.
            if (toUpload.Any())
            {
                return _processor.ProcessSecureUploadFromDrop(_comObject, toUpload, !limitedActivation);
            }

            return false;
        }
    }
}

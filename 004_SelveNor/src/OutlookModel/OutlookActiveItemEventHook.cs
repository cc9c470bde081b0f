using System;
using SelveNor.ActiveItemProcessing;
using SelveNor.ItemContainers;
using Microsoft.Office.Interop.Outlook;

namespace SelveNor.OutlookModel
{
    /// <summary>
    /// Listens to the attachment events of the item open in a compose window. An attachment added through
    /// Outlook's own UI is secured when the auto-upload rules ask for it (its original is then removed); when a
    /// secure placeholder is removed, the item's upload session is trimmed to the placeholders left.
    /// </summary>
    internal sealed class OutlookActiveItemEventHook : IDisposable
    {
        private readonly ISecureAttachmentMarkWorker _markWorker = ClassFactory.Instance.CreatePolicy<ISecureAttachmentMarkWorker>();
        private ItemEvents_10_Event _events;
        private object _item;
        private bool _isCopy;

        public OutlookActiveItemEventHook(AddinModule module, ActiveItemAttachmentProcessor attachmentProcessor)
        {
            AttachmentProcessor = attachmentProcessor;
        }

        public ActiveItemAttachmentProcessor AttachmentProcessor { get; }

        /// <summary>
        /// isCopy: the item is the explorer's own copy of an inline response rather than the item passed in.
        /// </summary>
        public void ConnectTo(object item, bool isCopy)
        {
            Disconnect();
            _item = item;
            _isCopy = isCopy;
            _events = item as ItemEvents_10_Event;
            if (_events != null)
            {
                _events.AttachmentAdd += OnAttachmentAdd;
                _events.AttachmentRemove += OnAttachmentRemove;
            }
        }

        private void OnAttachmentAdd(Attachment attachment)
        {
            Utils.ExecuteAndLogError(() =>
            {
                if (!AttachmentProcessor.CanBeActivated || _markWorker.IsSecureAttachment(attachment))
                {
                    return;
                }

                if (AttachmentProcessor.NewAttachmentMustBeRemoved(attachment, _item, true))
                {
                    Utils.TraceVerbose($"Attachment secured on {(_isCopy ? "inline response" : "item")}: {attachment.FileName}");
                }
            });
        }

        private void OnAttachmentRemove(Attachment attachment)
        {
            Utils.ExecuteAndLogError(() =>
            {
                if (_markWorker.IsSecureAttachment(attachment))
                {
                    AttachmentProcessor.DispatchTrimAttachments(_item);
                }
            });
        }

        private void Disconnect()
        {
            if (_events != null)
            {
                _events.AttachmentAdd -= OnAttachmentAdd;
                _events.AttachmentRemove -= OnAttachmentRemove;
                _events = null;
            }
            _item = null;
        }

        public void Dispose()
        {
            Disconnect();
        }
    }
}

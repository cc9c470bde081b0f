/*
 * Forwards drop calls to a replaceable CallbackTarget, and both members report false while none is
 * set.
 */
using System.Collections.Generic;
using SelveNor.ItemContainers;

namespace SelveNor.DragDropHooks
{
    internal class DropTargetCallbackProxy : IDropTargetCallback
    {
        public bool CanProcessDropFiles => CallbackTarget?.CanProcessDropFiles ?? false;

        public IDropTargetCallback CallbackTarget { get; set; }

        public bool ProcessDropFiles(IEnumerable<IOutlookAttachmentSource> files) => CallbackTarget?.ProcessDropFiles(files) ?? false;
    }
}

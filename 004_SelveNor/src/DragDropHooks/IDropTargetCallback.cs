/*
 * Receives dropped files; CanProcessDropFiles gates handing them over, ProcessDropFiles returns a
 * bool.
 */
using System.Collections.Generic;
using SelveNor.ItemContainers;

namespace SelveNor.DragDropHooks
{
    interface IDropTargetCallback
    {
        bool CanProcessDropFiles { get; }

        bool ProcessDropFiles(IEnumerable<IOutlookAttachmentSource> files);
    }
}

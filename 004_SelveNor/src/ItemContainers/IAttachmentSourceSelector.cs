/*
 * Runs a source selection for an item context under an attach mode, then exposes the action taken
 * and the chosen file sources.
 */
using System.Collections.Generic;
using SelveNor.Wcf;

namespace SelveNor.ItemContainers
{
    interface IAttachmentSourceSelector
    {
        void Execute(IOutlookItemContext context, AttachFilesMode attachMode, SecureAttachMode attachContext);

        SecureAttachActionTaken TakeAction { get; }

        IEnumerable<FileSourceInfo> SelectedFileSources();
    }
}

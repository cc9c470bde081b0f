/*
 * Disposable, cache-resettable view of an item's attachments that lists them, sums their sizes,
 * adds one from a path and checks a minimum size.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Outlook;

namespace SelveNor.ItemContainers
{
    interface IOutlookAttachmentsWrapper : IDisposable, ICachedContainer
    {
        IEnumerable<IOutlookAttachmentWrapper> GetAttachments();

        int GetTotalAttachmentSize(bool? inlineOnly);

        IOutlookAttachmentWrapper Add(string sourcePath);

        bool CheckAttachmentsMinSize(bool? inlineOnly, int minSize);
    }
}

/*
 * Disposable wrapper of one Outlook item that adds subject, saving, sending and state flags to
 * body access, and hands out preference serializers, secure attachment workers and attachment
 * wrappers.
 */
using System;

namespace SelveNor.ItemContainers
{
    interface IOutlookItemWrapper : IOutlookHtmlBodyWrapper, IDisposable
    {
        IOutlookItemPreferencesSerializer CreatePreferencesSerializer();

        ISecureAttachmentWorker CreateSecureAttachmentWorker();

        IOutlookAttachmentsWrapper GetAttachments();

        void Save();

        void SaveAsHtml(string path);

        bool IsNew { get; }

        bool IsSaved { get; }

        string Subject { get; set; }

        void Send();

        object ComItem { get; }

        bool IsSupported { get; }
    }
}

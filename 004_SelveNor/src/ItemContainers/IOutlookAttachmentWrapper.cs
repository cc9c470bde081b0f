/*
 * Disposable wrapper of one Outlook attachment: names, size, inline flag, source path info, raw
 * data read and write, saving, deletion and a record key.
 */
using System;
using Microsoft.Office.Interop.Outlook;

namespace SelveNor.ItemContainers
{
    interface IOutlookAttachmentWrapper : IDisposable
    {
        string DisplayName { get; }

        string FileName { get; }

        ISourcePathInfo SourcePathInfo { get; }

        int Size { get; }

        bool IsInline { get; }

        void Delete();

        void SaveAsFile(string filePath);

        byte[] GetData();

        void SetData(byte[] value);

        string RecordKey { get; }
    }
}

/*
 * A disposable file to attach, given by path, name, size and stream, and savable to a path.
 */
using System;
using System.IO;

namespace SelveNor.ItemContainers
{
    interface IOutlookAttachmentSource : IDisposable
    {
        string FilePath { get; }

        string FileName { get; }

        int Size { get; }

        Stream Stream { get; }

        void SaveAsFile(string filePath);
    }
}

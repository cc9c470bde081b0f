/*
 * Disposable upload body. It is bound to an HTTP request and loaded with a whole file or one chunk
 * of it. It reports content length and progress events and can be cancelled through a handler. It
 * parses the server reply into attachment info.
 */
using System;
using System.IO;
using SelveNor.HttpHelpers;

namespace SelveNor.Fta
{
    public interface IUploadInterface : IDisposable
    {
        string RequestUrl { get; }

        void UpdateRequest(IHttpRequestService request);

        CancelUploadHandler CancelUploadHandler { get; set; }

        void SetChunkData(string fileAlias, int chunkNumber, int chunkCount);

        void ClearChunkData();

        void WriteFile(string sourceFilePath, ChunkInfoElement? chunkInfo);

        bool Canceled { get; }

        long ContentLength { get; }

        event EventHandler<UploadFileEventArgs> UploadFileInProgress;

        void WriteTo(Stream stream);

        string FileAlias { get; set; }

        UploadedAttachmentInfo ReadAttachmentInfo(HttpResponseData httpResponseData);

        string CheckChunkRequestUrl(ChunkInfoElement chunkInfo);
    }
}

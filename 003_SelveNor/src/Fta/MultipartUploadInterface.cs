/*
 * Adapts the multipart helper into an upload request to "attachments". WriteFile first lays out
 * the chunk fields and the file part in emulation mode and closes the writer. ContentLength then
 * reports the full body size, and WriteTo replays the body onto the real request stream with the
 * file bytes. UpdateRequest sets POST and a Content-Type that carries the helper's boundary.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
// ReSharper disable MemberCanBePrivate.Global
namespace SelveNor.Fta
{
    public sealed class MultipartUploadInterface : ChunkUploadInterface, IUploadInterface, IDisposable
    {
        private readonly MultipartRequestStreamHelper helper;

        public MultipartUploadInterface([NotNull] ClassUtilities classFactory)
        {
            if (classFactory == null) throw new ArgumentNullException(nameof(classFactory));
            helper = classFactory.Create<MultipartRequestStreamHelper>();
            // Emulation must be on from the start so that WriteFile measures the body instead of
            // sending it.
            helper.EmulationMode = true;
        }

        public UploadedAttachmentInfo ReadAttachmentInfo(HttpHelpers.HttpResponseData httpResponseData)
        {
            // The raw response body is used as the attachment id.
            return new UploadedAttachmentInfo { Id = httpResponseData.Response! };
        }

        public void Dispose()
        {
            helper.Dispose();
        }

        public String RequestUrl => "attachments";
        public void UpdateRequest([NotNull] HttpHelpers.IHttpRequestService request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            request.ContentType = "multipart/form-data; boundary=" + helper.Boundary;
            request.Method = "POST";
            request.Accept = "*/*";
        }

        public CancelUploadHandler CancelUploadHandler
        {
            get => helper.CancelUploadHandler;
            set => helper.CancelUploadHandler = value;
        }

        public void WriteFile(String sourceFilePath, ChunkInfoElement? chunkInfo)
        {
            // With chunk data set, the fields "chunk", "chunks" and "name" come before the file;
            // "name" carries the whole file's alias, while the file part uses the chunk alias.
            if (HasChunkInfo)
            {
                helper.WriteField("chunk", ChunkNumber.ToString(CultureInfo.InvariantCulture));
                helper.WriteField("chunks", ChunkCount.ToString(CultureInfo.InvariantCulture));
                helper.WriteField("name", FileAlias!);
            }
            helper.WriteFile("Filedata", sourceFilePath, ChunkFileAlias ?? FileAlias!, chunkInfo);
            if (!helper.Canceled)
            {
                // Closing stores the measured length and frees the writer, which WriteTo needs
                // before it can attach one to a new stream.
                helper.CloseWriter();
            }
        }

        public Boolean Canceled => helper.Canceled;

        public long ContentLength => helper.GetContentLength();

        public event EventHandler<UploadFileEventArgs> UploadFileInProgress
        {
            add => helper.UploadFileInProgress += value;
            remove => helper.UploadFileInProgress -= value;
        }

        public void WriteTo(Stream stream)
        {
            helper.Replay(stream);
        }

        public override void SetChunkData([NotNull] String chunkFileAlias, Int32 chunkNumber, Int32 chunkCount)
        {
            // Example: alias "data.bin" with chunk 3 gives "data.bin.03"; chunk 120 gives
            // "data.bin.120".
            base.SetChunkData(chunkFileAlias + "." + chunkNumber.ToString("00", CultureInfo.InvariantCulture), chunkNumber, chunkCount);
        }

        /// <summary>
        /// There is no chunk check URL for this interface, so this always returns null.
        /// </summary>
        [return: MaybeNull]
        public String CheckChunkRequestUrl([NotNull] ChunkInfoElement chunkInfo) => null;
    }
}

using System;
using System.IO;
using SelveNor.HttpHelpers;

namespace SelveNor.Fta
{
    /// <summary>
    /// Cancel upload hander is used to cancel certain files during upload process. Specific file path is used as param, which is
    /// being currently uploaded.
    /// Returns boolean that indicates if cancel operation should commence.
    /// </summary>
    public delegate bool CancelUploadHandler(string filePath);

    /// <summary>
    /// Builds and writes one upload request body, optionally in chunks.
    /// </summary>
    public interface IUploadInterface : IDisposable
    {
        /// <summary>
        /// Gets the URL that will be used for this request.
        /// </summary>
        string RequestUrl { get; }

        void UpdateRequest(IHttpRequestService request);

        /// <summary>
        /// Gets or sets a method that returns users subjective need to cancel the upload of certain files.
        /// </summary>
        CancelUploadHandler CancelUploadHandler { get; set; }

        /// <summary>
        /// Chunk data set here applies until ClearChunkData is called.
        /// </summary>
        void SetChunkData(string fileAlias, int chunkNumber, int chunkCount);

        void ClearChunkData();

        /// <summary>
        /// A null chunkInfo writes the file without chunk details.
        /// </summary>
        void WriteFile(string sourceFilePath, ChunkInfoElement? chunkInfo);

        bool Canceled { get; }

        long ContentLength { get; }

        event EventHandler<UploadFileEventArgs> UploadFileInProgress;

        void WriteTo(Stream stream);

        string FileAlias { get; set; }

        /// <summary>
        /// Reads the server's description of the stored attachment from the response.
        /// </summary>
        UploadedAttachmentInfo ReadAttachmentInfo(HttpResponseData httpResponseData);
        string CheckChunkRequestUrl(ChunkInfoElement chunkInfo);
    }
}

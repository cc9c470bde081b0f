/*
 * Describes one binary attachment upload, either the whole file or one chunk of it. The caller
 * first passes the file and optional chunk to WriteFile, then reads RequestUrl and ContentLength,
 * and WriteTo streams the bytes. Writing, progress events, cancellation and disposal are all
 * forwarded to a RequestStreamHelper made by the class factory, so Dispose ends that helper's
 * life. The URL depends on the shared settings' chunk-upload feature and legacy flag. Server
 * replies are decoded through the content encoding service.
 */
using SelveNor.HttpHelpers;
using SelveNor.Settings;
using System.IO;
using System.Net.Http;

namespace SelveNor.Fta;

public sealed class BinaryUploadInterface : ChunkUploadInterface, IUploadInterface, IDisposable
{
    readonly RequestStreamHelper helper;
    readonly ILocalFileProvider _fileProvider;
    readonly IContentEncodingService contentEncoding;

    readonly SharedSettings currentSettings;

    ILocalFileInfo? fileInfo;
    ChunkInfoElement? _chunkInfo;

    public event EventHandler<UploadFileEventArgs> UploadFileInProgress
    {
        add { helper.UploadFileInProgress += value; }
        remove { helper.UploadFileInProgress -= value; }
    }

    /// <summary>
    /// Only classFactory is checked here because it is used at once to build the helper; the other
    /// dependencies are stored as given.
    /// </summary>
    public BinaryUploadInterface(ClassUtilities classFactory, ILocalFileProvider fileProvider, IContentEncodingService contentEncodingService, SharedSettings settings)
    {
        if (classFactory == null)
            throw new ArgumentNullException(nameof(classFactory));

        this.helper = classFactory.Create<RequestStreamHelper>();

        _fileProvider = fileProvider;
        contentEncoding = contentEncodingService;
        currentSettings = settings;
    }

    /// <summary>
    /// Built from the current ChunkNumber; CheckChunkRequestUrl builds the same URL for another
    /// chunk's Id.
    /// </summary>
    public string RequestUrl => GetRequestUrlByChunk(ChunkNumber);

    string GetRequestUrlByChunk(int chuckNumber)
    {
        // The endpoint name follows the ChunkUpload feature and the mount point follows the legacy
        // flag, so a non-legacy server with chunk upload gives
        // message/attachments/upload?filename=...
        string text = currentSettings.IsFeatureEnabled(ServerFeature.ChunkUpload) ? "upload" : "binary_upload";
        string mountPoint = (currentSettings.IsLegacyVersion ? "attachments" : "message/attachments");
        string text2 = mountPoint + "/" + text + "?filename=" + EscapeUriData(FileAlias);
        // With chunk info the query carries the chunk alias (or FileAlias if none), the chunk
        // count, this chunk number and a MIME type taken from FileAlias. InvariantCulture keeps
        // the numbers free of culture-specific formatting.
        if (HasChunkInfo)
        {
            text2 += string.Format(System.Globalization.CultureInfo.InvariantCulture, "&name={0}&chunks={1}&chunk={2}&content_type={3}", EscapeUriData(ChunkFileAlias ?? FileAlias), ChunkCount, chuckNumber, EscapeUriData(UploaderUtilities.GetMimeType(FileAlias)));
            return text2;
        }
        return text2 + $"&name={EscapeUriData(FileAlias)}";
    }

    public string CheckChunkRequestUrl(ChunkInfoElement chunkInfo)
    {
        return GetRequestUrlByChunk(chunkInfo.Id);
    }

    /// <summary>
    /// Null or empty input maps to an empty string, so the query gets an empty parameter instead of
    /// Uri.EscapeDataString throwing on null.
    /// </summary>
    static string EscapeUriData(string? data)
    {
        if (string.IsNullOrEmpty(data))
            return "";
        return Uri.EscapeDataString(data);
    }

    public void UpdateRequest(IHttpRequestService request)
    {
        if (request == null)
            throw new ArgumentNullException(nameof(request));
        request.ContentType = "application/json";
        request.Method = "POST";
    }

    public bool Canceled => helper.Canceled;

    /// <summary>
    /// Only records the file and chunk; no bytes are read until WriteTo, which dereferences
    /// fileInfo and so needs this call first.
    /// </summary>
    public void WriteFile(string? sourceFilePath, ChunkInfoElement? chunkInfo)
    {
        fileInfo = _fileProvider.GetFile(sourceFilePath!);
        _chunkInfo = chunkInfo;
    }

    public UploadedAttachmentInfo ReadAttachmentInfo(HttpResponseData httpResponseData)
    {
        return UploaderUtilities.ReadResponseAttachmentInfo(contentEncoding, httpResponseData);
    }

    public void WriteTo(Stream stream)
    {
        helper.WriteInner(stream, fileInfo!, _chunkInfo);
    }

    public void Dispose()
    {
        helper.Dispose();
    }

    public CancelUploadHandler? CancelUploadHandler
        { get { return helper.CancelUploadHandler; } set { helper.CancelUploadHandler = value; } }

    public long ContentLength
    {
        get
        {
            // With no file recorded the length is 0.
            long fileLength = fileInfo?.Length ?? 0L;

            if (_chunkInfo == null)
                return fileLength;

            // A chunk's length is its Size capped by the bytes left after Start; for example, a
            // 2500-byte file with Start 2048 and Size 1024 gives min(1024, 452) = 452.
            long l = Math.Min(_chunkInfo.Value.Size, fileLength - _chunkInfo.Value.Start);
            if (l <= 0L)
                return _chunkInfo.Value.Size;
            
            return l;
        }
    }
}

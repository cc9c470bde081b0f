/*
 * Builds and sends the HTTP pieces of a binary file or chunk upload, and picks which upload
 * interface to use. BinaryUploadInterface forms the request URL from the shared settings, the file
 * alias and the chunk data it inherits from ChunkUploadInterface. It sets the method and content
 * type, and hands body writing, progress events, cancellation and disposal to one
 * RequestStreamHelper. WriteFile only records the file and chunk, so it must run before WriteTo or
 * ContentLength. SetChunkData must run before RequestUrl for a chunked request.
 * UploadInterfaceFactory reads a policy string to choose the binary or the multipart interface.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mime;
using SelveNor.HttpHelpers;
using SelveNor.Settings;

namespace SelveNor.Fta
{
    public sealed class BinaryUploadInterface : ChunkUploadInterface, IUploadInterface
    {
        private readonly RequestStreamHelper helper;
        private readonly ILocalFileProvider _fileProvider;
        private readonly IContentEncodingService contentEncoding;
        private readonly SharedSettings currentSettings;

        private ILocalFileInfo fileInfo;
        private ChunkInfoElement? _chunkInfo;

        /// <summary>
        /// Subscribers attach straight to the helper's event, so progress comes from the helper's
        /// writes and no extra handler sits in between.
        /// </summary>
        public event EventHandler<UploadFileEventArgs> UploadFileInProgress
        {
            add { helper.UploadFileInProgress += value; }
            remove { helper.UploadFileInProgress -= value; }
        }

        public BinaryUploadInterface(ClassUtilities classFactory, ILocalFileProvider fileProvider, IContentEncodingService contentEncodingService, SharedSettings settings)
        {
            if (classFactory == null)
            {
                throw new ArgumentNullException(nameof(classFactory));
            }
            helper = classFactory.Create<RequestStreamHelper>();
            _fileProvider = fileProvider;
            contentEncoding = contentEncodingService;
            currentSettings = settings;
        }

        public string RequestUrl => GetRequestUrlByChunk(ChunkNumber);

        /// <summary>
        /// Example with the REST API feature on, a non-legacy server and FileAlias "a b.txt" with
        /// no chunk data: "message/attachments/upload?filename=a%20b.txt&amp;name=a%20b.txt". With
        /// chunk data, alias "part" and ChunkCount 3, chunk 1 adds
        /// "&amp;name=part&amp;chunks=3&amp;chunk=1&amp;content_type=" followed by the escaped MIME
        /// type.
        /// </summary>
        private string GetRequestUrlByChunk(int chuckNumber)
        {
            string uploadApi = currentSettings.IsFeatureEnabled(ServerFeature.RestApi) ? "upload" : "binary_upload";
            string serverRoot = currentSettings.IsLegacyVersion ? "attachments" : "message/attachments";

            string retval = string.Format("{0}/{1}?filename={2}",
                serverRoot, uploadApi, EscapeUriData(FileAlias));
            if (HasChunkInfo)
            {
                retval += string.Format(CultureInfo.InvariantCulture, "&name={0}&chunks={1}&chunk={2}&content_type={3}",
                    EscapeUriData(ChunkFileAlias ?? FileAlias), ChunkCount, chuckNumber, EscapeUriData(UploaderUtilities.GetMimeType(FileAlias)));
            }
            else
            {
                retval += "&name=" + EscapeUriData(FileAlias);
            }
            return retval;
        }

        /// <summary>
        /// Uses the chunk number from the given element's Id instead of ChunkNumber, while the
        /// alias and count still come from the last SetChunkData call.
        /// </summary>
        public string CheckChunkRequestUrl(ChunkInfoElement chunkInfo)
        {
            return GetRequestUrlByChunk(chunkInfo.Id);
        }

        /// <summary>
        /// A null or empty value becomes "", so the query keeps the parameter name with an empty
        /// value.
        /// </summary>
        private static string EscapeUriData(string data)
        {
            if (!string.IsNullOrEmpty(data))
            {
                return Uri.EscapeDataString(data);
            }
            else
            {
                return "";
            }
        }

        public void UpdateRequest(IHttpRequestService request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            request.ContentType = "application/json";
            request.Method = "POST";
        }

        public bool Canceled => helper.Canceled;

        /// <summary>
        /// Nothing is read or sent here; WriteTo and ContentLength later use the stored file and
        /// chunk.
        /// </summary>
        public void WriteFile(string sourceFilePath, ChunkInfoElement? chunkInfo)
        {
            fileInfo = _fileProvider.GetFile(sourceFilePath);
            _chunkInfo = chunkInfo;
        }

        public UploadedAttachmentInfo ReadAttachmentInfo(HttpResponseData httpResponseData)
        {
            return UploaderUtilities.ReadResponseAttachmentInfo(contentEncoding, httpResponseData);
        }

        public void WriteTo(Stream stream)
        {
            helper.WriteInner(stream, fileInfo, _chunkInfo);
        }

        public void Dispose()
        {
            helper.Dispose();
        }

        public CancelUploadHandler CancelUploadHandler
        {
            get { return helper.CancelUploadHandler; }
            set { helper.CancelUploadHandler = value; }
        }

        /// <summary>
        /// Length of the content to upload: the chunk's length for chunked uploads,
        /// otherwise the whole file's length.
        /// </summary>
        public long ContentLength
        {
            get
            {
                // With no file recorded, the length counts as 0.
                long fileLength = fileInfo?.Length ?? 0;

                if (_chunkInfo != null)
                {
                    // Use the smaller of the chunk size and the rest of the file; if that
                    // isn't positive, fall back to the chunk size.
                    long chunkLength = Math.Min(_chunkInfo.Value.Size, fileLength - _chunkInfo.Value.Start);
                    // Example: a 10000-byte file and a chunk with Start 8192 and Size 8192 give
                    // Min(8192, 1808) = 1808. If Start is at or past the end, the result is not
                    // positive and Size is returned.
                    return chunkLength > 0 ? chunkLength : _chunkInfo.Value.Size;
                }
                else
                {
                    return fileLength;
                }
            }
        }

    }

    public class ChunkUploadInterface
    {
        protected string ChunkFileAlias { get; private set; }
        protected int ChunkNumber { get; private set; }
        protected int ChunkCount { get; private set; }

        /// <summary>
        /// HasChunkInfo depends only on the alias, so an empty alias leaves the request unchunked
        /// even when a number and count are given.
        /// </summary>
        public virtual void SetChunkData(string chunkFileAlias, int chunkNumber, int chunkCount)
        {
            ChunkFileAlias = chunkFileAlias;
            ChunkNumber = chunkNumber;
            ChunkCount = chunkCount;
        }

        /// <summary>
        /// Returns to the unchunked state, so the next URL uses only "&amp;name=" with the file
        /// alias.
        /// </summary>
        public void ClearChunkData()
        {
            ChunkFileAlias = null;
            ChunkNumber = 0;
            ChunkCount = 0;
        }

        public bool HasChunkInfo => !string.IsNullOrEmpty(ChunkFileAlias);

        public string FileAlias { get; set; }
    }

    internal class UploadInterfaceFactory
    {
        private readonly SharedSettings _sharedSettings;
        private readonly IClassFactory _classFactory;

        public UploadInterfaceFactory(SharedSettings sharedSettings, IClassFactory classFactory)
        {
            _sharedSettings = sharedSettings;
            _classFactory = classFactory;
        }

        /// <summary>
        /// The policy value is compared in upper case, so "legacy" or "Multipart" select the
        /// multipart interface. Any other value, and a missing one, select the binary interface.
        /// </summary>
        public IUploadInterface CreateUploadInterface()
        {
            bool binaryInterface;
            switch ((SettingsHelper.GetStringPolicySetting(_sharedSettings, "IUploadInterface") ?? "").ToUpperInvariant())
            {
                case "BINARY":
                    binaryInterface = true;
                    break;

                case "MULTIPART":
                case "LEGACY":
                    binaryInterface = false;
                    break;

                default:
                    binaryInterface = true;
                    break;
            }

            if (binaryInterface)
            {
                return _classFactory.CreatePolicy<BinaryUploadInterface>();
            }
            else
            {
                return _classFactory.CreatePolicy<MultipartUploadInterface>();
            }
        }
    }
}

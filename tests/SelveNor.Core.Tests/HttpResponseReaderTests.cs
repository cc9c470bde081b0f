/*
 * HttpResponseReader is fed canned HTTP error replies, and the tests check the error code of the
 * exception it builds. One FakeServer plays the request, the reply, the content encoding service
 * and the exception factory. Its CreateUploadException wraps the ErrorInfo in an UploadFault so
 * the test can read the code. The members the tests leave unused throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SelveNor.Fta;
using SelveNor.HttpHelpers;
using Xunit;

namespace SelveNor.Core.Tests
{
    public class HttpResponseReaderTests
    {
        /// <summary>
        /// Status 401 gives NoApiKey with an empty JSON object but InvalidPassword with an empty
        /// body. Status 400 is classified by the error text in the body. For example, "Subject is
        /// too long" matches no rule and gives UnknownError.
        /// </summary>
        [Theory]
        [InlineData(401, "{}", HttpErrorCode.NoApiKey)]
        [InlineData(401, "", HttpErrorCode.InvalidPassword)]
        [InlineData(403, "{}", HttpErrorCode.InvalidApiKey)]
        [InlineData(415, "{}", HttpErrorCode.ApiDisabled)]
        [InlineData(404, "{}", HttpErrorCode.ResourceNotFound)]
        [InlineData(400, "{\"error\":{\"code\":\"ApiDisabled\"}}", HttpErrorCode.ApiDisabled)]
        [InlineData(400, "{\"errors\":[\"Invalid or unknown API key\"]}", HttpErrorCode.InvalidApiKey)]
        [InlineData(400, "{\"errors\":\"Your API key expired\"}", HttpErrorCode.InvalidApiKey)]
        [InlineData(400, "{\"error\":\"Incorrect email or password\"}", HttpErrorCode.InvalidPassword)]
        [InlineData(400, "{\"errors\":[\"Subject is too long\"]}", HttpErrorCode.UnknownError)]
        public async Task ErrorReplyIsClassified(int status, string body, HttpErrorCode expected)
        {
            // The same fake is passed as the request, the encoding service and the exception
            // factory.
            var fake = new FakeServer { Data = new HttpResponseData { StatusCode = status, Response = body } };
            // ThrowsAsync demands exactly UploadFault, so only the path through
            // CreateUploadException passes.
            var ex = await Assert.ThrowsAsync<UploadFault>(() => new HttpResponseReader(fake, fake).ReadResponseDataAsync(fake));
            Assert.Equal(expected, ex.Info.ErrorCode);
        }

        class UploadFault : Exception
        {
            /// <summary>
            /// The ErrorInfo's message becomes the exception message, and the ErrorInfo itself
            /// stays readable through Info.
            /// </summary>
            public UploadFault(ErrorInfo info, Exception inner) : base(info.ErrorMessage, inner) { Info = info; }
            public ErrorInfo Info { get; }
        }

        // One test double for the request, its reply, the encoding and the exception factory.
        class FakeServer : IHttpRequestService, IHttpResponseDataWithError, IContentEncodingService, IExceptionFactory
        {
            public HttpResponseData Data { get; set; }
            /// <summary>
            /// Returning null here leaves the error reply in Data as the only source of the error.
            /// </summary>
            public Exception CreateResponseException() => null;
            /// <summary>
            /// The fake returns itself as the response, so the reply the reader reads is this
            /// object.
            /// </summary>
            public Task<IHttpResponseDataWithError> GetResponseContentAsync() => Task.FromResult<IHttpResponseDataWithError>(this);
            /// <summary>
            /// GetErrorResponse returns the canned reply for any exception passed in.
            /// </summary>
            public HttpResponseData? GetErrorResponse(Exception ex) => Data;
            /// <summary>
            /// A JSON parser over the reply body is what lets the 400 cases be classified by their
            /// error text.
            /// </summary>
            public IResponseContentParser CreateParser(HttpResponseData response) => new ResponseContentParserJson(response.Response);
            public Exception CreateTransparentException(string message, ExceptionType type) => new Exception(message);
            /// <summary>
            /// CreateUploadException builds the exception whose ErrorInfo each test case checks.
            /// </summary>
            public Exception CreateUploadException(ErrorInfo errorInfo, Exception ex) => new UploadFault(errorInfo, ex);

            public bool UseWindowsLoginCredentials { get; set; }
            public string Accept { get; set; }
            public string Authorization { get; set; }
            /// <summary>
            /// The request has a fixed loopback URI and the GET method, since nothing is sent.
            /// </summary>
            public Uri RequestUri { get; } = new Uri("http://127.0.0.1/x");
            public string ContentType { get; set; }
            public long ContentLength { get; }
            public string Method { get; set; } = "GET";
            public TimeSpan Timeout { get; set; }
            public IEnumerable<KeyValuePair<string, string>> Headers { get; } = new KeyValuePair<string, string>[0];
            public void Abort() { }
            public void Dispose() { }
            /// <summary>
            /// From here on, each member throws NotSupportedException, so any call into one of them
            /// fails the test.
            /// </summary>
            public void PrepareRequest(RequestType requestType) => throw new NotSupportedException();
            public void SetContentLength(long length) => throw new NotSupportedException();
            public Task WithResponseStreamAsync(Func<Stream, Task> action) => throw new NotSupportedException();
            public void WithRequestWriter(Action<TextWriter> writeRequest) => throw new NotSupportedException();
            public void WithRequestStream(Action<Stream> action) => throw new NotSupportedException();
            public string RequestContentType => "application/json";
            public string AttachmentServiceRelativeUrlData => throw new NotSupportedException();
            public string CreateContentArray(string rootElementName, string elementName, string[] values) => throw new NotSupportedException();
            public IContentSerializer CreateContentSerializer(string rootElementName, TextWriter writer) => throw new NotSupportedException();
            public UploadedAttachmentInfo[] ParseGetAvailableAttachmentsResponse(HttpResponseData response) => throw new NotSupportedException();
            public ChunkInfoElement[] ParseGetChunksResponse(HttpResponseData response) => throw new NotSupportedException();
            public HttpResponseData Load(Stream stream) => throw new NotSupportedException();
            public void Save(Stream stream, HttpResponseData content) => throw new NotSupportedException();
            public T Deserialize<T>(string value) => throw new NotSupportedException();
            public Exception CreateUserCanceledException() => throw new NotSupportedException();
            public Exception CreateServerException(string message, HttpResponseData serverResponse) => throw new NotSupportedException();
            public Exception CreateUnexpectedResponseExceptionWithComment(HttpResponseData response, string comment, Exception innerException) => throw new NotSupportedException();
            public Exception CreateUnexpectedResponseException(HttpResponseData response, Exception innerException) => throw new NotSupportedException();
            public HttpErrorCode? GetUploadErrorCode(Exception exception) => throw new NotSupportedException();
            public FileNotFoundException CreateFileNotFoundException(ILocalFileInfo file) => throw new NotSupportedException();
        }
    }
}

using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using SelveNor.Fta;

namespace SelveNor.HttpHelpers
{
    ///<summary>
    ///describes service that creates exceptions of upload operations
    ///</summary>
    public interface IExceptionFactory
    {
        /// <summary>
        /// ExceptionType chooses between the transparent and the server kind.
        /// </summary>
        Exception CreateTransparentException(string message, ExceptionType type);

        Exception CreateUserCanceledException();

        Exception CreateServerException(string message, HttpResponseData serverResponse);

        /// <summary>
        /// Wraps the original exception together with the parsed error details.
        /// </summary>
        Exception CreateUploadException(ErrorInfo errorInfo, Exception ex);

        Exception CreateUnexpectedResponseExceptionWithComment(HttpResponseData response, string comment, Exception innerException);

        Exception CreateUnexpectedResponseException(HttpResponseData response, Exception innerException);

        /// <summary>
        /// Returns null when the exception carries no upload error code.
        /// </summary>
        HttpErrorCode? GetUploadErrorCode(Exception exception);

        FileNotFoundException CreateFileNotFoundException(ILocalFileInfo file);
    }

    /// <summary>
    /// A reply body together with an optional exception that the reply may define.
    /// </summary>
    public interface IHttpResponseDataWithError
    {
        /// <summary>
        /// Reply data; HttpResponseReader reads Response, StatusCode and StatusDescription from it.
        /// </summary>
        HttpResponseData Data { get; }

        /// <summary>
        /// May return null; HttpResponseReader then throws its own transparent exception with
        /// status and URI.
        /// </summary>
        Exception CreateResponseException();
    }

    ///<summary>
    ///describes service that provides web request instances
    ///</summary>
    public interface IHttpRequestService : IDisposable
    {
        /// <summary>
        /// Gets or sets a value indicating whether Windows NTLM autentication should be tryed in priority.
        /// </summary>
        bool UseWindowsLoginCredentials { get; set; }

        /// <summary>
        /// Gets/sets accept value
        /// </summary>
        string Accept { get; set; }

        ///<summary>
        ///Gets/sets authorization value
        ///</summary>
        string Authorization { get; set; }

        ///<summary>
        ///Gets a request uri related to current request instance
        ///</summary>
        Uri RequestUri { get; }

        /// <summary>
        /// Gets or sets ContentType header content
        /// </summary>
        string ContentType { get; set; }

        /// <summary>
        /// Gets a request constent length defined by SetContentLength method
        /// </summary>
        long ContentLength { get; }

        /// <summary>
        /// Gets/sets request method
        /// </summary>
        string Method { get; set; }

        /// <summary>
        /// Gets/sets timeout request response value
        /// </summary>
        TimeSpan Timeout { get; set; }

        /// <summary>
        /// Aborts current operation
        /// </summary>
        void Abort();

        /// <summary>
        /// Gets an additional request headers
        /// </summary>
        System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> Headers { get; }

        /// <summary>
        /// Prepares request instance to handle current content mode
        /// </summary>
        /// <param name="requestType">request mode</param>
        void PrepareRequest(RequestType requestType);

        /// <summary>
        /// Sets request length
        /// </summary>
        void SetContentLength(long length);

        /// <summary>
        /// Provides access to response stream
        /// </summary>
        /// <param name="action">request operation delegate</param>
        Task WithResponseStreamAsync(Func<Stream,Task> action);

        /// <summary>
        /// Executes action with open request writer instance
        /// </summary>
        /// <param name="writeRequest">delegate to write request</param>
        void WithRequestWriter(Action<TextWriter> writeRequest);

        /// <summary>
        /// Executes action with open request stream
        /// </summary>
        void WithRequestStream(Action<Stream> action);

        /// <summary>
        /// Result of the request; HttpResponseReader checks the status itself, so non-success
        /// replies can arrive here.
        /// </summary>
        Task<IHttpResponseDataWithError> GetResponseContentAsync();

        /// <summary>
        /// Pulls a reply out of a failed request's exception; returns null when the exception holds
        /// none.
        /// </summary>
        HttpResponseData? GetErrorResponse(Exception ex);
    }

    ///<summary>
    ///service to create instances of web requests
    ///</summary>
    public interface IHttpRequestServiceFactory
    {
        ///<summary>
        ///Creates instance of <see cref="IHttpRequestService"/>
        /// handled by properties defined by settings
        ///</summary>
        IHttpRequestService Create(Uri uri, Settings.ISharedSettingsValueProvider settings, Version defaultProtocolVersion);
    }
}

/*
 * Turns a request's response into HttpResponseData or an exception from the factory.
 * ReadResponseDataAsync runs the inner read, and any exception, including those the inner read
 * throws itself, goes back to the request for an error response. Depending on ExpectHttpStatus,
 * that error response is either returned or decoded by GetDetailsFromErrorResponse into an
 * ErrorInfo for the exception factory. The optional Tracer receives response bodies and failure
 * text.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SelveNor.HttpHelpers;
using SelveNor.Properties;

namespace SelveNor.Fta
{
    public class HttpResponseReader
    {
        private readonly IExceptionFactory exceptionFactory;
        /// <summary>
        /// Used only to build the parser that decodes error bodies.
        /// </summary>
        private readonly IContentEncodingService xmlEncoder;

        public HttpResponseReader(IExceptionFactory exceptionFactory, IContentEncodingService xmlEncoder)
        {
            this.exceptionFactory = exceptionFactory;
            this.xmlEncoder = xmlEncoder;
        }

        public ITraceFile Tracer { get; set; }

        /// <summary>
        /// This defaults to ExpectHttpOk, the zero value, so unless it is changed only statuses
        /// below 400 are returned without error.
        /// </summary>
        public ExpectHttpStatus ExpectHttpStatus { get; set; }

        public async Task<HttpResponseData> ReadResponseDataAsync(IHttpRequestService request)
        {
            // It is set only on failure paths, so the finally block traces nothing after a
            // successful or accepted response.
            string errorText = null;
            try
            {
                return await ReadResponseInnerAsync(request);
            }
            catch (Exception ex)
            {
                // An exception from the transport may still carry a response, so the
                // ExpectHttpStatus accept rules are checked again here against that response.
                var errorResponse = request.GetErrorResponse(ex);
                if (errorResponse.HasValue)
                {
                    switch (this.ExpectHttpStatus)
                    {
                        case ExpectHttpStatus.AllowHttp404:
                            if (errorResponse.Value.StatusCode == (int)HttpStatusCode.NotFound)
                            {
                                return errorResponse.Value;
                            }
                            // Under AllowHttp404, any status other than 404 falls through to error
                            // decoding.
                            break;
                            
                        case ExpectHttpStatus.NoVerification:
                            return errorResponse.Value;
                    }

                    var errorInfo = this.GetDetailsFromErrorResponse(errorResponse.Value, ex);
                    if (errorInfo.HasValue)
                    {
                        // For tracing, the decoded message is preferred over the full exception
                        // text, and the new exception wraps the original one.
                        errorText = !string.IsNullOrEmpty(errorInfo.ErrorMessage) ? errorInfo.ErrorMessage : ex.ToString();
                        throw this.exceptionFactory.CreateUploadException(errorInfo, ex);
                    }
                }

                // When no response could be decoded, the full exception text is traced and the
                // original exception is rethrown with its stack trace kept.
                if (errorText == null)
                {
                    errorText = ex.ToString();
                }

                throw;
            }
            finally
            {
                if (this.Tracer != null && !string.IsNullOrEmpty(errorText))
                {
                    this.Tracer.WriteErrorInfo(errorText);
                }
            }
        }

        /// <summary>
        /// Reads the content and applies the ExpectHttpStatus rules. For example, with AllowHttp404
        /// a 404 is returned, while a 500 reaches the throws below.
        /// </summary>
        private async Task<HttpResponseData> ReadResponseInnerAsync(IHttpRequestService request)
        {
            var serviceResponse = await request.GetResponseContentAsync();
            var response = serviceResponse.Data;
            if (!string.IsNullOrEmpty(response.Response))
            {
                // The body is traced before any status check, so rejected responses are logged
                // too.
                Tracer?.WriteTraceContent(response.Response);
            }

            if (ExpectHttpStatus == ExpectHttpStatus.NoVerification)
            {
                return response;
            }

            if (response.StatusCode < 400)
            {
                return response;
            }

            var responseStatusCode = (HttpStatusCode)response.StatusCode;
            if (responseStatusCode == HttpStatusCode.NotFound && ExpectHttpStatus == ExpectHttpStatus.AllowHttp404)
            {
                return response;
            }

            // An exception specific to the response takes priority over the generic message built
            // below.
            var exception = serviceResponse.CreateResponseException();
            if (exception != null)
            {
                throw exception;
            }

            // The message combines the status code, its description, the request method and the
            // URI through the location mask.
            var message = string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.ErrorLocationMask,
                Utils.Format(Messages.InvalidResponse, responseStatusCode, response.StatusDescription),
                request.Method, request.RequestUri);

            throw this.exceptionFactory.CreateTransparentException(message, ExceptionType.TransparentException);
        }

        private ErrorInfo GetDetailsFromErrorResponse(HttpResponseData responseData, Exception rootEx)
        {
            // Starts at UnknownError. Later steps overwrite it only with a known code.
            var result = new ErrorInfo
            {
                ErrorCode = HttpErrorCode.UnknownError
            };

            var xmlErrorData = responseData.Response;
            if (!string.IsNullOrEmpty(xmlErrorData))
            {
                try
                {
                    var parser = this.xmlEncoder.CreateParser(responseData);

                    HttpErrorCode errorCode;
                    // For 401, 403 and 415 the status picks a fixed code. Otherwise the body's
                    // error/code text is parsed as an enum name or number, and text that does not
                    // parse leaves None.
                    switch ((HttpStatusCode)responseData.StatusCode)
                    {
                        case HttpStatusCode.Unauthorized:
                            errorCode = HttpErrorCode.NoApiKey;
                            break;
                        case HttpStatusCode.Forbidden:
                            errorCode = HttpErrorCode.InvalidApiKey;
                            break;
                        case HttpStatusCode.UnsupportedMediaType:
                            errorCode = HttpErrorCode.ApiDisabled;
                            break;

                        default:
                            errorCode = HttpErrorCode.None;
                            var errorCodeXmlMessage = parser.GetData("error/code");
                            if (errorCodeXmlMessage != null)
                            {
                                if (!Enum.TryParse(errorCodeXmlMessage.Trim(), out errorCode))
                                {
                                    errorCode = HttpErrorCode.None;
                                }
                            }
                            break;
                    }

                    // The error lines are only used to classify when no code is known yet. The
                    // first line that sets a code stops the loop; for example, "Invalid user API
                    // key" gives InvalidApiKey.
                    var parsingErrors = parser.ReadErrors();
                    if (parsingErrors != null)
                    {
                        foreach (var error in parsingErrors)
                        {
                            if (errorCode != HttpErrorCode.None)
                            {
                                break;
                            }

                            // The error line is classified by the capture patterns in Properties.Settings.
                            if (Regex.IsMatch(error, Properties.Settings.CaptureInvalidApiKeyServerResponse, RegexOptions.IgnoreCase))
                            {
                                errorCode = HttpErrorCode.InvalidApiKey;
                            }
                            else if (Regex.IsMatch(error, Properties.Settings.CaptureInvalidPasswordServerResponse, RegexOptions.IgnoreCase))
                            {
                                errorCode = HttpErrorCode.InvalidPassword;
                            }
                        }

                        // Every error line goes into the message, including lines after the one
                        // that matched.
                        result.ErrorMessage = string.Join(Environment.NewLine, parsingErrors);
                    }

                    // None means nothing was learned, so UnknownError is kept.
                    if (errorCode != HttpErrorCode.None)
                    {
                        result.ErrorCode = errorCode;
                    }
                }
                catch
                {
                }
            }

            // Falls back to the exception message, with the raw body added when there is one.
            if (string.IsNullOrWhiteSpace(result.ErrorMessage))
            {
                if (string.IsNullOrEmpty(xmlErrorData))
                {
                    result.ErrorMessage = rootEx.Message;
                }
                else
                {
                    result.ErrorMessage = Utils.Format(Messages.FullDetailsMask, rootEx.Message, xmlErrorData);
                }
            }

            // Last status-based default. A 401 with an empty body, or one whose parsing failed,
            // ends as InvalidPassword, while a 401 with a parsed body already got NoApiKey; a 404
            // becomes ResourceNotFound.
            if (result.ErrorCode == HttpErrorCode.None || result.ErrorCode == HttpErrorCode.UnknownError)
            {
                switch ((HttpStatusCode)responseData.StatusCode)
                {
                    case HttpStatusCode.Unauthorized:
                        result.ErrorCode = HttpErrorCode.InvalidPassword;
                        break;
                    case HttpStatusCode.NotFound:
                        result.ErrorCode = HttpErrorCode.ResourceNotFound;
                        break;
                }
            }

            return result;
        }
    }
}

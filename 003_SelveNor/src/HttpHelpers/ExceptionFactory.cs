/*
 * Builds the exception types for upload failures behind the IExceptionFactory interface; most
 * methods return the exception for the caller to throw. Server and unexpected-response exceptions
 * carry the raw server reply. Upload exceptions carry an HttpErrorCode, which GetUploadErrorCode
 * later reads back.
 */
using SelveNor.Fta;
using System.IO;
using Utils = SelveNor.Utils;

namespace SelveNor.HttpHelpers;

class ExceptionFactory : IExceptionFactory
{
    public Exception CreateTransparentException(string message, ExceptionType type)
    {
        // Only GeneralError and ServerReportedException are mapped; any other type throws
        // ArgumentException carrying the type's name.
        return type switch
        {
            ExceptionType.GeneralError => new TransparentException(message),
            ExceptionType.ServerReportedException => new ServerReportedException(message),
            _ => throw new ArgumentException(type.ToString(), "type"),
        };
    }

    public Exception CreateUserCanceledException()
    {
        return new UserCanceledException();
    }

    public Exception CreateServerException(string message, HttpResponseData serverResponse)
    {
        return new ServerReportedException(message, serverResponse.Response);
    }

    public Exception CreateUploadException(ErrorInfo errorInfo, Exception ex)
    {
        return new UploadException(errorInfo.ErrorMessage, ex)
        {
            ErrorCode = errorInfo.ErrorCode
        };
    }

    public Exception CreateUnexpectedResponseExceptionWithComment(HttpResponseData response, string comment, Exception? innerException)
    {
        // The localized message holds both the comment and the raw reply; the inner exception
        // decides which constructor is used, so a null one is never passed on.
        string message = Utils.Format(Utils.Messages.CannotParseServerResponseWithReason, comment, response.Response);
        if (innerException == null)
        {
            return new UnexpectedResponseException(message, response.Response);
        }
        return new UnexpectedResponseException(message, innerException, response.Response);
    }

    public Exception CreateUnexpectedResponseException(HttpResponseData response, Exception? innerException)
    {
        string message = Utils.Format(Utils.Messages.CannotParseServerResponseNoReason, response.Response);
        if (innerException == null)
            return new UnexpectedResponseException(message, response.Response);
        return new UnexpectedResponseException(message, innerException, response.Response);
    }

    public HttpErrorCode? GetUploadErrorCode(Exception exception)
    {
        // Only the top-level type is checked, so an UploadException wrapped inside another
        // exception gives null.
        if (exception is UploadException uploadException)
            return new HttpErrorCode?(uploadException.ErrorCode);
        return null;
    }

    public FileNotFoundException CreateFileNotFoundException(ILocalFileInfo file)
    {
        if (file == null) {
            throw new ArgumentNullException(nameof(file));
        }
        throw new FileNotFoundException(new FileNotFoundException().Message, file.FilePath);
    }
}

/*
 * Turns an exception into an ErrorInfo that holds a UTC timestamp, a message and an upload error
 * code. It unwraps TargetInvocationException layers to reach the inner exception and converts each
 * inner exception of an AggregateException recursively. It then asks the injected exception
 * factory for an error code for the exception it ends on. Aggregate results skip that last step
 * and take their code from the inner results.
 */
using SelveNor.Fta;
using SelveNor.HttpHelpers;
using System;
using System.Linq;
using System.Reflection;
using System.Text;

namespace SelveNor.Services
{
    public class DefaultErrorConverter : IErrorConverter
    {
        private readonly IExceptionFactory _exFactory;

        public DefaultErrorConverter(IExceptionFactory exFactory)
        {
            _exFactory = exFactory;
        }

        public ErrorInfo GetErrorInfo(Exception ex)
        {
            return GetErrorInfoInner(ex, 0);
        }

        private ErrorInfo GetErrorInfoInner(Exception ex, int depth)
        {
            if (ex == null)
            {
                throw new ArgumentNullException("ex");
            }

            ErrorInfo errInfo = new ErrorInfo();
            errInfo.DateTimeUtc = DateTime.UtcNow;

            var current = ex;
            // depth also carries across recursive calls, because the children of an
            // AggregateException start from the current count, so one chain of wrappers stops
            // after at most 100 steps.
            while (depth<100)
            {
                depth++;
                bool cont = false;

                TargetInvocationException tie = current as TargetInvocationException;
                // The inner exception replaces the wrapper, and the same pass then checks whether
                // it is an AggregateException.
                if (tie != null)
                {
                    cont = true;
                    if (tie.InnerException == null)
                    {
                        // A TargetInvocationException without an InnerException is not useful. It can cause
                        // a message like "Exception has been thrown by the target of an invocation."
                        break;
                    }
                    // continue with the InnerException we found
                    current = tie.InnerException;
                }

                AggregateException aggEx = current as AggregateException;
                if (aggEx != null)
                {
                    cont = true;

                    StringBuilder sb = new StringBuilder();
                    // Each inner exception is converted starting from the current depth. Their
                    // messages are joined one per line, and the first code that is not None is
                    // kept.
                    Func<Exception, ErrorInfo> convert = delegate(Exception e) { return GetErrorInfoInner(e, depth); };
                    var subErrorInfos = from e in aggEx.InnerExceptions select convert(e);
                    foreach (var subInfo in subErrorInfos)
                    {
                        if (sb.Length > 0)
                        {
                            sb.AppendLine();
                        }
                        sb.Append(subInfo.ErrorMessage);

                        if (errInfo.ErrorCode == HttpErrorCode.None)
                        {
                            errInfo.ErrorCode = subInfo.ErrorCode;
                        }
                    }
                    errInfo.ErrorMessage = sb.ToString();
                    return errInfo;
                }

                // Any other exception type ends the unwrapping.
                if (!cont)
                {
                    break;
                }
            }
            if (current == null)
            {
                current = ex;
            }
            if (errInfo.ErrorMessage == null)
            {
                errInfo.ErrorMessage = current.Message;
            }
            // A null code from the factory leaves ErrorCode as the new ErrorInfo set it.
            var uploadErrorCode = _exFactory.GetUploadErrorCode(current);
            if (uploadErrorCode != null)
            {
                errInfo.ErrorCode = uploadErrorCode.Value;
            }
            return errInfo;
        }
    }
}

/*
 * Turns an exception into an ErrorInfo stamped with the current UTC time. It first strips
 * TargetInvocationException wrappers, and it merges the messages of AggregateException children by
 * converting each child recursively. Otherwise the innermost exception supplies the message, and
 * the injected exception factory may supply an HTTP error code for it. The recursion shares one
 * depth counter, so wrappers and nested aggregates together stop after 100 steps.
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
			Exception current = ex;
			ErrorInfo err = new ErrorInfo
			{
				DateTimeUtc = DateTime.UtcNow
			};
			// depth is passed into each recursive call, so the cap of 100 counts unwrap steps
			// across every level of nesting, not per call.
			while (depth < 100)
			{
				depth++;
				bool unwrapped = false;
				TargetInvocationException invocationException = current as TargetInvocationException;
				if (invocationException != null)
				{
					unwrapped = true;
					if (invocationException.InnerException == null)
					{
						// A TargetInvocationException with no inner exception ends the unwrapping,
						// and that wrapper itself is reported.
						break;
					}
					current = invocationException.InnerException;
				}
				AggregateException aggregateException = current as AggregateException;
				if (aggregateException != null)
				{
					StringBuilder msgs = new StringBuilder();
					// Each child gets its own ErrorInfo; messages are joined with line breaks, and
					// the first child whose code is not the default sets the code. Children with
					// codes default, A and B give code A.
					foreach (ErrorInfo item in from e in aggregateException.InnerExceptions
						select GetErrorInfoInner(e, depth))
					{
						if (msgs.Length > 0)
						{
							msgs.AppendLine();
						}
						msgs.Append(item.ErrorMessage);
						if (err.ErrorCode == default(HttpErrorCode))
						{
							err.ErrorCode = item.ErrorCode;
						}
					}
					err.ErrorMessage = msgs.ToString();
					return err;
				}
				// Only a TargetInvocationException keeps the loop going; any other type ends it
				// with current as the final exception.
				if (!unwrapped)
				{
					break;
				}
			}

			if (current == null)
			{
				current = ex;
			}
			if (err.ErrorMessage == null)
			{
				err.ErrorMessage = current.Message;
			}
			HttpErrorCode? uploadErrorCode = _exFactory.GetUploadErrorCode(current);
			if (uploadErrorCode.HasValue)
			{
				err.ErrorCode = uploadErrorCode.Value;
			}
			return err;
		}
	}
}

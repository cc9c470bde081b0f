using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;

namespace SelveNor
{
    /// <summary>
    /// The helpers of the Windows parts' Utils (002 src/Utils.cs) that the remote disk library
    /// calls, tracing through <see cref="System.Diagnostics.Trace"/>.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Verbose tracing is on when this switch is set to Verbose (e.g. in the app's config).
        /// </summary>
        private static readonly TraceSwitch traceSwitch = new TraceSwitch("SelveNor", "SelveNor remote disk tracing", "Info");

        /// <summary>
        /// Performs a null check on first parameter before enumerating (returning the values of) it.
        /// </summary>
        public static IEnumerable<T> EmptyIfNull<T>(this IEnumerable<T> values)
        {
            if (values == null)
            {
                yield break;
            }
            foreach (T value in values)
            {
                yield return value;
            }
        }

        /// <summary>
        /// A sequence holding the single <paramref name="value"/>.
        /// </summary>
        public static IEnumerable<T> AsEnumerable<T>(this T value)
        {
            yield return value;
        }

        /// <summary>
        /// Initializes the specified object with the specified intializer.
        /// The instance is disposed if the initializer throws.
        /// </summary>
        public static T ExecuteInitialize<T>(this T value, Action<T> initializer) where T : class, IDisposable
        {
            try
            {
                initializer?.Invoke(value);
            }
            catch
            {
                value.Dispose();
                throw;
            }
            return value;
        }

        /// <summary>
        /// Executes the specified action with retry on the specified exception.
        /// </summary>
        public static void ExecuteWithRetriesOnException<T>(Action action, int maxRetries, TimeSpan waitOnRetry) where T : Exception
        {
            ExecuteWithRetries(action, maxRetries, (e) =>
            {
                if (e is T)
                {
                    if (waitOnRetry > TimeSpan.Zero)
                    {
                        Task.Delay(waitOnRetry).Wait();
                    }
                    return true;
                }
                return false;
            });
        }

        /// <summary>
        /// Executes the specified action with retry on the specified exception.
        /// </summary>
        public static void ExecuteWithRetriesOnException<T>(Action action, int maxRetries) where T : Exception
        {
            ExecuteWithRetriesOnException<T>(action, maxRetries, TimeSpan.Zero);
        }

        /// <summary>
        /// Executes the specified action with retry.
        /// </summary>
        /// <param name="onBeforeRetry">Action performed before retry. Return true to continue with a retry.</param>
        public static void ExecuteWithRetries(Action action, int maxRetries, Func<Exception, bool> onBeforeRetry)
        {
            int retryCount = 0;
            while (true)
            {
                try
                {
                    ExecuteAndLogError(action, true);
                    return;
                }
                catch (Exception e)
                {
                    if (retryCount > maxRetries)
                    {
                        throw;
                    }
                    // A callback that throws is logged and counts as declining the retry.
                    bool retry = true;
                    if (onBeforeRetry != null && ExecuteAndLogError(() => retry = onBeforeRetry(e), false) != null)
                    {
                        retry = false;
                    }
                    if (!retry)
                    {
                        throw;
                    }
                }
                retryCount++;
            }
        }

        /// <summary>
        /// Executes the specified action and swallow possible exceptions.
        /// </summary>
        public static void ExecuteAndLogError(Action action)
        {
            ExecuteAndLogError(action, false);
        }

        private static Exception ExecuteAndLogError(Action action, bool rethrowError)
        {
            try
            {
                action?.Invoke();
                return null;
            }
            catch (Exception e)
            {
                Trace(e);
                if (rethrowError)
                {
                    throw;
                }
                return e;
            }
        }

        /// <summary>
        /// Formats a <see cref="FormattableString"/> with <see cref="CultureInfo.InvariantCulture"/>.
        /// </summary>
        public static string FormatInvariant(this IFormattable formattable)
        {
            if (formattable == null)
            {
                return null;
            }
            return formattable.ToString(null, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Traces the specified exception as an error.
        /// </summary>
        public static void Trace(Exception ex)
        {
            if (ex != null)
            {
                System.Diagnostics.Trace.TraceError(ex.ToString());
            }
        }

        /// <summary>
        /// Traces the specified message if verbose tracing is enabled.
        /// </summary>
        public static void TraceVerbose(string message)
        {
            if (traceSwitch.TraceVerbose)
            {
                System.Diagnostics.Trace.WriteLine(message);
            }
        }

        /// <summary>
        /// Traces the specified information message.
        /// </summary>
        public static void TraceInformation(string message)
        {
            System.Diagnostics.Trace.TraceInformation(message);
        }
    }
}

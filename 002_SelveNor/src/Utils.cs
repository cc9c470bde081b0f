using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SelveNor;
using SelveNor.Fta;
using SelveNor.Wcf;

namespace SelveNor
{
    /// <summary>
    /// Helper methods that are used across multiple assemblies.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Filled lazily by the Tracer getter and kept until replaced through its setter.
        /// </summary>
        private static ITraceWriter traceWriter;
        private static IResourceMessages messageData;
        /// <summary>
        /// Built from MessageData on first use of Messages and cleared whenever MessageData is
        /// replaced, so it never wraps stale message data.
        /// </summary>
        private static MessageHelper messageHelper;

        /// <summary>
        /// Common email validation pattern.
        /// </summary>
        public const string EmailRegexPattern = @"([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}" +
                      @"\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\" +
                      @".)+))([a-zA-Z]{2,4}|[0-9]{1,13})";

        #region Extensions
        /// <summary>
        /// Performs a null check on first parameter before enumerating (returning the values of) it.
        /// </summary>
        public static IEnumerable<T> EmptyIfNull<T>(this IEnumerable<T> values)
        {
            // Because this is an iterator, the null check runs on first enumeration, and a null
            // sequence yields nothing instead of throwing.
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
        /// Implementation of IEnumerable&lt;T&gt;.
        /// </summary>
        /// <typeparam name="T">Type of elements to enumerate.</typeparam>
        /// <param name="value">Our single element that will be returned if we enumerate.</param>
        /// <returns>IEnumerable class with our single element</returns>
        public static IEnumerable<T> AsEnumerable<T>(T value)
        {
            yield return value;
        }

        /// <summary>
        /// Implementation of IEnumerable&lt;T&gt;.
        /// </summary>
        /// <typeparam name="T">Type of elements to enumerate.</typeparam>
        /// <param name="value1">First element of our double element.</param>
        /// <param name="value2">Second element of our double element.</param>
        /// <returns>IEnumerable class with our double elements</returns>
        public static IEnumerable<T> AsEnumerable<T>(T value1, T value2)
        {
            yield return value1;
            yield return value2;
        }

        /// <summary>
        /// Produces an aggregated exception containing all errors provided 
        /// or an instance of exception wrapping all of the messages.
        /// Depending upon number of errors an aggregate exception, a single 
        /// exception instance or null will be returned.
        /// </summary>
        /// <typeparam name="T">Type derived from the <see cref="Exception"/>.</typeparam>
        /// <param name="errors">Sequence of error messages.</param>
        /// <param name="exceptionFactory">An optional function which maps each <paramref name="errors"/> to an exception .</param>
        /// <param name="exceptionWithParentFactory">Function taking two arguments - aggregated error message and parent exception.</param>
        /// <returns>Depending upon number of errors an aggregate exception, a single 
        /// exception instance or null may be returned.</returns>
        public static T CreateException<T>(IEnumerable<string> errors, Func<string, T> exceptionFactory, Func<string, Exception, T> exceptionWithParentFactory) where T : Exception
        {
            if (errors == null)
            {
                throw new ArgumentNullException("errors");
            }
            // One entry is added per message, even a null one when exceptionFactory is absent, so
            // the switch below counts messages, not created exceptions.
            List<T> exceptions = new List<T>();
            StringBuilder sb = new StringBuilder();
            foreach (string e in errors)
            {
                exceptions.Add(exceptionFactory?.Invoke(e));
                // Messages are joined one per line: errors "a" and "b" give "a", a line break,
                // then "b".
                if (sb.Length > 0)
                {
                    sb.AppendLine();
                }
                sb.Append(e);
            }

            // Zero messages give null and one gives that message's exception as is; only two or
            // more are combined under a parent exception.
            switch (exceptions.Count)
            {
                case 0:
                    return null;
                case 1:
                    return exceptions[0];
                default:
                    // Without a parent factory several messages cannot be combined, so null is
                    // returned even though errors exist.
                    if (exceptionWithParentFactory == null)
                    {
                        return null;
                    }
                    return exceptionWithParentFactory(sb.ToString(), new AggregateException(exceptions.Where(x => x != null)));
            }
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Utility for <see cref="ICommunicationObject"/> for avoiding communication exception on dispose.
        /// </summary>
        /// <param name="communicationObject">The communication object to dispose.</param>
        public static void DisposeCommunicationObject<T>(T communicationObject) where T : ICommunicationObject
        {
            // A null object is ignored so callers can dispose fields that were never created.
            if (communicationObject == null)
            {
                return;
            }

            // Other failures, including an object that does not implement IDisposable and so fails
            // the cast, are logged and swallowed.
            ExecuteAndLogError(() =>
            {
                // Disposing a faulted WCF object throws a CommunicationException from its Close;
                // that case is dropped without logging.
                try
                {
                    ((IDisposable)communicationObject).Dispose();
                }
                catch (CommunicationException)
                {
                }
            });
        }

        /// <summary>
        /// Disposes any <see cref="IDisposable"/> object without any exceptions being thrown.
        /// </summary>
        /// <param name="service">The communication object to dispose.</param>
        public static void SafeDispose(IDisposable service)
        {
            if (service == null)
            {
                return;
            }

            // Exceptions from Dispose are logged, never passed to the caller.
            ExecuteAndLogError(service.Dispose);
        }

        /// <summary>
        /// Disposes each object of the sequence as <see cref="SafeDispose(IDisposable)"/> does.
        /// </summary>
        public static void SafeDispose(IEnumerable<IDisposable> services)
        {
            foreach (var service in services ?? Enumerable.Empty<IDisposable>())
            {
                SafeDispose(service);
            }
        }
        #endregion

        #region ExecuteAndLogError
        /// <summary>
        /// Creates a new object using <see cref="Activator"/> and initializes with the specified action.
        /// The instance is automatically disposed if an exception is generated.
        /// </summary>
        /// <typeparam name="T">The type of the object to create.</typeparam>
        /// <param name="initializer">Action which is invoked on the created object.</param>
        /// <returns>A new instance of the object <see cref="T"/>.</returns>
        /// <remarks>The returned object must be disposed after use!</remarks>
        public static T ExecuteInitialize<T>(Action<T> initializer) where T : class, IDisposable, new()
        {
            // new T() runs before the initializer; the caller owns the returned instance.
            return ExecuteInitialize(new T(), initializer);
        }

        /// <summary>
        /// Creates a new object using the value function and initializes with the specified action.
        /// The instance is automatically disposed if an exception is generated.
        /// </summary>
        /// <typeparam name="T">The type of the object to create.</typeparam>
        /// <param name="value">A function that creates the object to initialize.</param>
        /// <param name="initializer">Action which is invoked on the created object.</param>
        /// <returns>A new instance of the object <see cref="T"/>.</returns>
        /// <remarks>The returned object must be disposed after use!</remarks>
        public static T ExecuteInitialize<T>(Func<T> value, Action<T> initializer) where T : class, IDisposable
        {
            // A null factory yields null; with no initializer that null is returned as is.
            return ExecuteInitialize(value == null ? null : value(), initializer);
        }

        /// <summary>
        /// Initializes the specified object with the specified intializer.
        /// The instance is automatically disposed if an exception is generated.
        /// </summary>
        /// <typeparam name="T">The type of the object to initialize.</typeparam>
        /// <param name="value">The object to initialized</param>
        /// <param name="initializer">Action which is invoked on the object.</param>
        /// <returns>The initialized object <see cref="T"/>.</returns>
        /// <remarks>The returned object must be disposed after use!</remarks>
        public static T ExecuteInitialize<T>(T value, Action<T> initializer) where T : class, IDisposable
        {
            try
            {
                // Without an initializer the value is returned unchanged.
                if (initializer != null)
                {
                    initializer(value);
                }
            }
            catch
            {
                // Dispose before rethrowing so a half-initialized object is not leaked; the caller
                // never receives it.
                value.Dispose();
                // throw; keeps the initializer's original stack trace.
                throw;
            }
            return value;
        }

        /// <summary>
        /// Run an array of actions. The methods swallow any exceptions.
        /// </summary>
        /// <param name="actions">An array with all the actions.</param>
        public static void ExecuteAndLogError(params Action[] actions)
        {
            // The cast selects the sequence overload; without it this call would bind to the
            // params overload again and recurse.
            ExecuteAndLogError((IEnumerable<Action>)actions);
        }

        /// <summary>
        /// Run an array of actions. The methods swallow any exceptions.
        /// </summary>
        /// <param name="actions">An array with all the actions.</param>
        public static void ExecuteAndLogError(this IEnumerable<Action> actions)
        {
            // A null sequence is a no-op.
            if (actions == null)
            {
                return;
            }
            // Each action runs in its own guard, so one failure neither stops the rest nor reaches
            // the caller.
            foreach (Action action in actions)
            {
                ExecuteAndLogError(action);
            }
        }

        /// <summary>
        /// Executes the specified action with retry on the specified exception.
        /// </summary>
        /// <typeparam name="T">The exception type to retry when invoked.</typeparam>
        /// <param name="action">The action to execute.</param>
        /// <param name="maxRetries">The number of retry attempts to do if exception was thrown.</param>
        /// <param name="waitOnRetry">The amount of time to wait before retry.</param>
        public static void ExecuteWithRetriesOnException<T>(Action action, int maxRetries, TimeSpan waitOnRetry) where T : Exception
        {
            ExecuteWithRetries(action, maxRetries, (e) =>
            {
                // Only exceptions of type T, including subclasses, trigger a retry; any other type
                // is rethrown at once.
                if (e is T)
                {
                    // A zero or negative wait retries immediately.
                    if (waitOnRetry > TimeSpan.Zero)
                    {
                        // Blocks the calling thread for the full delay before the next attempt.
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
        /// <typeparam name="T">The exception type to retry when invoked.</typeparam>
        /// <param name="action">The action to execute.</param>
        /// <param name="maxRetries">The number of retry attempts to do if exception was thrown.</param>
        public static void ExecuteWithRetriesOnException<T>(Action action, int maxRetries) where T : Exception
        {
            ExecuteWithRetriesOnException<T>(action, maxRetries, TimeSpan.Zero);
        }

        /// <summary>
        /// Executes the specified action with retry.
        /// </summary>
        /// <param name="action">The action to execute.</param>
        /// <param name="maxRetries">The number of retry attempts to do if exception was thrown.</param>
        public static void ExecuteWithRetries(Action action, int maxRetries)
        {
            ExecuteWithRetries(action, maxRetries, null);
        }

        /// <summary>
        /// Executes the specified action with retry.
        /// </summary>
        /// <param name="action">The action to execute.</param>
        /// <param name="maxRetries">The number of retry attempts to do if exception was thrown.</param>
        /// <param name="onBeforeRetry">Action performed before retry. Return true to continue with a retry.</param>
        public static void ExecuteWithRetries(Action action, int maxRetries, Func<Exception, bool> onBeforeRetry)
        {
            int retryCount = 0;
            while (true)
            {
                try
                {
                    // Runs with rethrow so the failure reaches the catch below; every failed
                    // attempt is logged, including the last.
                    ExecuteAndLogError(action, true);
                    return;
                }
                catch (Exception e)
                {
                    // Once the failure count exceeds maxRetries the last exception is rethrown
                    // with its stack.
                    if (retryCount > maxRetries)
                    {
                        throw;
                    }
                    // This binds to the generic overload with false as default, so a callback that
                    // throws is logged and counts as declining the retry, and the original
                    // exception is rethrown.
                    if (onBeforeRetry != null && !ExecuteAndLogError(() => onBeforeRetry(e), false))
                    {
                        throw;
                    }
                }
                retryCount++;
            }
        }

        /// <summary>
        /// Executes the specified function and swallow possible exceptions, returning the default of T if one happens.
        /// </summary>
        public static T ExecuteAndLogError<T>(Func<T> action)
        {
            T value = default(T);
            ExecuteAndLogError((Action)(() => value = action()));
            return value;
        }

        /// <summary>
        /// Executes the specified function and swallow possible exceptions returning a default value if exception happens.
        /// </summary>
        /// <typeparam name="T">Type of value to return.</typeparam>
        /// <param name="action">The action to execute.</param>
        /// <param name="defaultValue">Value to return if exception happens.</param>
        /// <returns>The value if no exception; otherwise <paramref name="defaultValue"/>.</returns>
        public static T ExecuteAndLogError<T>(Func<T> action, T defaultValue)
        {
            // If action throws, the assignment never happens and defaultValue is returned; a null
            // action ends up here too, through the caught NullReferenceException.
            T value = defaultValue;
            ExecuteAndLogError(() => value = action());
            return value;
        }

        /// <summary>
        /// Execute the action and adds verbose trace calls before and after the execution.
        /// </summary>
        /// <param name="action">The action to execute.</param>
        /// <param name="log">Extra information passed to the verbose logging.</param>
        public static void ExecuteAndTraceVerbose(Action action, IFormattable log)
        {
            // A null action writes no Start or End trace.
            if (action == null)
            {
                return;
            }

            try
            {
                TraceVerbose($"Start: {log}");
                ExecuteAndLogError(action);
            }
            finally
            {
                // Written in finally so every Start gets a matching End, even if tracing Start
                // fails.
                TraceVerbose($"End: {log}");
            }
        }

        /// <summary>
        /// Traces the start of an action at verbose level, and its end when the returned object is disposed
        /// (the add-in's using-scoped form of <see cref="ExecuteAndTraceVerbose"/>).
        /// </summary>
        public static IDisposable VerboseActionLogger(IFormattable log)
        {
            TraceVerbose($"Start: {log}");
            return new EndTraceScope(() => TraceVerbose($"End: {log}"));
        }

        /// <summary>
        /// As <see cref="VerboseActionLogger"/>, traced at information level.
        /// </summary>
        public static IDisposable VerboseInfoActionLogger(string log)
        {
            TraceInformation($"Start: {log}");
            return new EndTraceScope(() => TraceInformation($"End: {log}"));
        }

        /// <summary>
        /// Runs a COM call that reports an HRESULT; an exception is logged and its HRESULT returned.
        /// </summary>
        public static int ExecuteAndLogComError(Func<int> comCall)
        {
            try
            {
                return comCall();
            }
            catch (Exception e)
            {
                LogError(e);
                return e.HResult;
            }
        }

        private sealed class EndTraceScope : IDisposable
        {
            private Action _end;

            public EndTraceScope(Action end)
            {
                _end = end;
            }

            public void Dispose()
            {
                _end?.Invoke();
                _end = null;
            }
        }

        /// <summary>
        /// Executes the specified task nd swallow possible exceptions.
        /// </summary>
        /// <param name="task">The task to execute.</param>
        public static Task ExecuteTaskAndLogError(Func<Task> task)
        {
            // Errors are logged and the returned task completes successfully.
            return ExecuteTaskAndLogError(task, false);
        }

        /// <summary>
        /// Executes the specified task nd swallow possible exceptions.
        /// </summary>
        /// <param name="task">The task to execute.</param>
        /// <param name="rethrowError">if set to <c>true</c> the error will be rethrown.</param>
        public static async Task ExecuteTaskAndLogError(Func<Task> task, bool rethrowError)
        {
            try
            {
                // Task.Run also runs the synchronous part of the delegate on the thread pool and
                // unwraps the inner task, so exceptions thrown before its first await are caught
                // here too.
                await Task.Run(task);
            }
            catch (Exception e)
            {
                // Logged before any rethrow so the error is recorded even when the caller handles
                // it.
                LogError(e);
                if (rethrowError)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Executes the specified action and returns any error that occurs.
        /// </summary>
        /// <param name="action">The action to execute.</param>
        /// <returns>
        /// The error that is catched.
        /// </returns>
        public static Exception ExecuteAndReturnError(Action action)
        {
            // Returns null on success; the exception is logged and returned, never thrown.
            return ExecuteAndLogError(action, false);
        }

        /// <summary>
        /// Executes the action and returns any error that occurs; the error is logged only when <paramref name="logError"/> is set.
        /// </summary>
        public static Exception ExecuteAndReturnError(Action action, bool logError)
        {
            return ExecuteAndReturnError(action, e => logError);
        }

        /// <summary>
        /// Executes the action and returns any error that occurs; the error is logged only when <paramref name="logError"/> says so.
        /// </summary>
        public static Exception ExecuteAndReturnError(Action action, Func<Exception, bool> logError)
        {
            try
            {
                action?.Invoke();
                return null;
            }
            catch (Exception e)
            {
                if (logError == null || logError(e))
                {
                    LogError(e);
                }
                return e;
            }
        }

        /// <summary>
        /// Executes the specified action and swallow possible exceptions.
        /// </summary>
        /// <param name="action">The action to execute.</param>
        public static void ExecuteAndLogError(Action action)
        {
            ExecuteAndLogError(action, false);
        }

        /// <summary>
        /// Executes the action and swallow possible exceptions if rethrow is not set to true.
        /// </summary>
        /// <param name="action">The action to execute.</param>
        /// <param name="rethrowError"><c>True</c> to rethrow the exception otherwise the exceptions are swallowed.</param>
        /// <returns>
        /// The error that is catched or rethrowError is false.
        /// </returns>
        private static Exception ExecuteAndLogError(Action action, bool rethrowError)
        {
            try
            {
                // A null action counts as success and returns null.
                action?.Invoke();
                return null;
            }
            catch (Exception e)
            {
                // Every failure is logged here once, whether or not it propagates.
                LogError(e);
                if (rethrowError)
                {
                    throw;
                }
                return e;
            }
        }
        #endregion

        #region Trace
        /// <summary>
        /// Traces the specified exception with <see cref="ITraceWriter.TraceError"/>.
        /// </summary>
        /// <param name="ex">The <see cref="Exception"/> to trace.</param>
        public static void LogError(Exception ex)
        {
            if (ex == null)
            {
                return;
            }

            try
            {
                // ToString includes type, message, stack trace and inner exceptions; nothing is
                // written when no trace writer is available.
                Tracer?.TraceError(ex.ToString());
            }
            catch (Exception)
            {
                // We do not want to fail because we cannot log, ignore the error
            }
        }

        /// <summary>
        /// Formats a <see cref="FormattableString"/> with <see cref="CultureInfo.InvariantCulture"/>.
        /// </summary>
        /// <param name="formattable">The <see cref="IFormattable"/> to use in the message.</param>
        /// <returns>The formattable formatted in a string.</returns>
        public static string FormatInvariant(this IFormattable formattable)
        {
            // Null input gives null rather than throwing, so optional values can be passed.
            if (formattable == null)
            {
                return null;
            }
            // Invariant culture keeps numbers and dates in log lines independent of the user's
            // settings, e.g. 1.5 rather than 1,5.
            return formattable.ToString(null, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Localize a string by replacing escaped new lines and carriage returns.
        /// </summary>
        /// <param name="value">The string to localize.</param>
        /// <returns>
        /// A localized string reflecting new lines and carriage returns.
        /// </returns>
        public static string LocalizeString(string value)
        {
            // Turns the two-character escapes backslash-n and backslash-r from resource text into
            // real line breaks; null and empty come back unchanged.
            return
                string.IsNullOrEmpty(value)
                ? value
                : value.Replace(@"\n", "\n").Replace(@"\r", "\r");
        }
        #endregion

        #region Start and init
        /// <summary>
        /// Creates a new session info for upload session.
        /// </summary>
        public static SessionInfo SessionInfoCreate()
        {
            return SessionInfoCreate(Guid.NewGuid());
        }

        /// <summary>
        /// Creates a new session info for upload session.
        /// </summary>
        /// <param name="id">The id.</param>
        public static SessionInfo SessionInfoCreate(Guid id)
        {
            // Email clients show the dialog only when something failed; every other host always
            // shows it.
            SessionInfo sessionInfo = new SessionInfo
            {
                SessionId = id,
                ShowDialog = EnvironmentInfo.IsEmailClient ? DialogAfterUpload.IfErrors : DialogAfterUpload.Always,
            };
            if (EnvironmentInfo.IsEmailClient)
            {
                // AutoRemoveInMs is zeroed only for email clients; other hosts keep the
                // SessionInfo default.
                sessionInfo.AutoRemoveInMs = 0;
            }
            return sessionInfo;
        }
        #endregion

        #region Disposable service (useful in scripting situations)
        /// <summary>
        /// Register a service implementing <see cref="System.IDisposable"/> for disposal when the application is shut down.
        /// </summary>
        /// <param name="service">The service to register for disposal when the application is shut down.</param>
        public static void RegisterDisposableService(IDisposable service)
        {
            ClassFactory.Instance.DisposableServices.RegisterDisposableService(service);
        }

        /// <summary>
        /// Register a method that should be called by <see cref="IDisposableServices"/> on exit.
        /// </summary>
        /// <param name="action">Method to call on exit.</param>
        public static void RegisterDisposableCallback(Action action)
        {
            ClassFactory.Instance.DisposableServices.RegisterDisposableCallback(action);
        }
        #endregion

        #region Generic helpers
        /// <summary>
        /// Traces the specified exception with <see cref="ITraceWriter.TraceError"/>.
        /// </summary>
        /// <param name="ex">The <see cref="Exception"/> to trace.</param>
        public static void Trace(Exception ex)
        {
            // Null is ignored. Unlike LogError this goes through TraceError, so nothing is written
            // until ClassFactory has an instance.
            if (ex != null)
            {
                TraceError(ex.ToString());
            }
        }

        /// <summary>
        /// Returns the first non empty string.
        /// </summary>
        /// <param name="args">The arguments.</param>
        public static string FirstValue(params string[] args)
        {
            // Whitespace-only strings count as empty, e.g. (null, " ", "x") gives "x"; null when
            // none qualifies. A null array throws.
            return args.Where(s => !string.IsNullOrWhiteSpace(s)).FirstOrDefault();
        }

        /// <summary>
        /// Finds the arg in the supplied array of args (case is not taken into account).
        /// </summary>
        /// <param name="args">The args from the command line.</param>
        /// <param name="arg">The single arg to test for existance.</param>
        public static bool FindArg(string[] args, string arg)
        {
            // Array.IndexOf uses string equality, so the match is exact and case-sensitive; a null
            // args array gives false.
            return args != null && Array.IndexOf(args, arg) >= 0;
        }
        #endregion

        #region Environment
        /// <summary>
        /// Gets or sets the current trace writer implementation.
        /// </summary>
        /// <value>
        /// The current <see cref="ITraceWriter" /> implementation.
        /// </value>
        public static ITraceWriter Tracer
        {
            get
            {
                // Created once through the factory and cached; a null result is not kept, so the
                // next read tries again.
                ITraceWriter result = traceWriter ?? ClassFactory.Instance?.CreatePolicy<ITraceWriter>();
                traceWriter = result;
                return result;
            }
            set
            {
                traceWriter = value;
            }
        }

        /// <summary>
        /// Gets or sets the call messages.
        /// </summary>
        /// <value>
        /// The call messages.
        /// </value>
        public static IResourceMessages MessageData
        {
            get
            {
                // A default ResourceMessages is created and kept when none was set.
                IResourceMessages result = messageData ?? new ResourceMessages();
                messageData = result;
                return result;
            }
            set
            {
                messageData = value;
                // Clearing the helper makes Messages rebuild from the new data on next use.
                messageHelper = null;
            }
        }

        /// <summary>
        /// Gets the message helper.
        /// </summary>
        /// <value>
        /// The messages.
        /// </value>
        public static MessageHelper Messages
        {
            get
            {
                MessageHelper result = messageHelper ?? new MessageHelper(MessageData);
                messageHelper = result;
                return result;
            }
        }
        #endregion

        #region Trace
        /// <summary>
        /// Gives null until ClassFactory has an instance, so the trace methods below write nothing
        /// before then, even if a Tracer was set directly.
        /// </summary>
        private static ITraceWriter ResolveTracer => ClassFactory.HasInstance ? Tracer : null;

        /// <summary>
        /// Traces the specified error.
        /// </summary>
        /// <param name="message">The message.</param>
        public static void TraceError(string message)
        {
            ResolveTracer?.TraceError(message);
        }

        /// <summary>
        /// Determines whether the two arrays are the same.
        /// </summary>
        /// <param name="value1">The first value.</param>
        /// <param name="value2">The second value.</param>
        /// <returns>
        ///   <c>true</c> if the two arrays are the same; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsSame<T>(T[] value1, T[] value2) where T : IEquatable<T>
        {
            // Elements are compared with IEquatable<T>.Equals, which avoids boxing for value
            // types.
            return IsSame<T>(value1, value2, (a, b) => a.Equals(b));
        }

        /// <summary>
        /// Determines whether the two arrays are the same.
        /// </summary>
        /// <param name="value1">The first value.</param>
        /// <param name="value2">The second value.</param>
        /// <returns>
        ///   <c>true</c> if the two arrays are the same; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsSame<T>(T[] value1, T[] value2, Func<T, T, bool> comparer)
        {
            if (value1 == null)
            {
                throw new ArgumentNullException("value1");
            }
            if (value2 == null)
            {
                throw new ArgumentNullException("value2");
            }
            if (comparer == null)
            {
                throw new ArgumentNullException("comparer");
            }
            // Different lengths are never the same; two empty arrays are.
            if (value1.Length != value2.Length)
            {
                return false;
            }
            // Compared pairwise by index, so order matters: {1,2} and {2,1} differ.
            for (int i = 0; i < value1.Length; i++)
            {
                if (!comparer(value1[i], value2[i]))
                {
                    return false;
                }
            }
            return true;
        }
        #endregion

        #region Trace verbose and information
        /// <summary>
        /// Traces the specified message if verbose tracing is enabled.
        /// </summary>
        /// <param name="message">The message to trace.</param>
        public static void TraceVerbose(IFormattable message)
        {
            // The check comes first so formatting is skipped when verbose tracing is off.
            if (VerboseLoggingEnabled)
            {
                ResolveTracer?.WriteLine(message.FormatInvariant());
            }
        }

        /// <summary>
        /// Traces the specified message if verbose tracing is enabled.
        /// </summary>
        /// <param name="message">The message to trace.</param>
        public static void TraceVerbose(Func<string> message)
        {
            // The delegate runs only when verbose tracing is on, so costly messages are never
            // built otherwise.
            if (VerboseLoggingEnabled)
            {
                ResolveTracer?.WriteLine(message == null ? null : message());
            }
        }

        /// <summary>
        /// Traces the specified message if verbose tracing is enabled.
        /// </summary>
        /// <param name="message">The message to trace.</param>
        public static void TraceVerbose(string message)
        {
            if (VerboseLoggingEnabled)
            {
                ResolveTracer?.WriteLine(message);
            }
        }

        /// <summary>
        /// Traces the specified information message with a FormattableString so it is parsed with InvariantCulture.
        /// </summary>
        /// <param name="formattableString">The <see cref="FormattableString"/>to trace.</param>
        public static void TraceInformation(IFormattable formattableString)
        {
            // Unlike the string overload, a null message throws here.
            if (formattableString == null)
            {
                throw new ArgumentNullException("formattableString");
            }

            TraceInformation(formattableString.FormatInvariant());
        }

        /// <summary>
        /// Traces the specified information message.
        /// </summary>
        /// <param name="message">The message to trace.</param>
        public static void TraceInformation(string message)
        {
            ResolveTracer?.TraceInformation(message);
        }

        /// <summary>
        /// Traces the specified warning message.
        /// </summary>
        public static void TraceWarning(string message)
        {
            ResolveTracer?.TraceWarning(message);
        }

        /// <summary>
        /// Traces the specified warning message, formatted with the invariant culture.
        /// </summary>
        public static void TraceWarning(IFormattable formattableString)
        {
            TraceWarning(formattableString?.FormatInvariant());
        }

        /// <summary>
        /// Converts a string value to long value or null if the value cannot be parsed.
        /// </summary>
        public static long? ToUlong(string value)
        {
            long ul;
            // NumberStyles.None accepts digits only: "42" gives 42, while " 42", "-1", "+1",
            // "1,000" and values above long.MaxValue give null.
            return long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out ul) ? ul : (long?)null;
        }
        #endregion Log

        #region IO
        #region Format
        /// <summary>
        /// Formats the string using <see cref="CultureInfo.CurrentCulture"/>.
        /// </summary>
        /// <param name="formatValue">The string to format.</param>
        /// <param name="par">The parameter to use.</param>
        /// <returns>
        /// The formatted string using <see cref="CultureInfo.CurrentCulture"/>.
        /// </returns>
        public static string Format(FormatString formatValue, object par)
        {
            // The text is the default value with escapes converted, formatted with the current
            // culture.
            string originalFormatValue = LocalizeString(formatValue);
            try
            {
                return string.Format(CultureInfo.CurrentCulture, originalFormatValue, par);
            }
            catch (System.FormatException)
            {
                // The literal binds to the string overload, whose fixed mask is valid, so this
                // trace cannot recurse; the unformatted mask is returned instead of throwing.
                TraceError(Format("Invalid format mask: {0} from formatValue {1}", originalFormatValue, formatValue));
                return originalFormatValue;
            }
        }

        /// <summary>
        /// Formats the string using <see cref="CultureInfo.CurrentCulture"/>.
        /// </summary>
        /// <param name="formatValue">The string to format.</param>
        /// <param name="par1">The par1.</param>
        /// <param name="par2">The par2.</param>
        /// <returns>The formatted string using <see cref="CultureInfo.CurrentCulture"/>.</returns>
        public static string Format(FormatString formatValue, object par1, object par2)
        {
            string originalFormatValue = LocalizeString(formatValue);
            try
            {
                return string.Format(CultureInfo.CurrentCulture, originalFormatValue, par1, par2);
            }
            catch (System.FormatException)
            {
                // Same fallback as above: trace the bad mask and return it unformatted.
                TraceError(Format("Invalid format mask: {0} from formatValue {1}", originalFormatValue, formatValue));
                return originalFormatValue;
            }
        }

        /// <summary>
        /// Locals the string for FormatString values.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The default value of the format string.</returns>
        public static string LocalizeString(FormatString value)
        {
            // Only the default value is used; no lookup by key happens here.
            return value.DefaultValue;
        }

        /// <summary>
        /// Formats the string using <see cref="CultureInfo.CurrentCulture"/>.
        /// </summary>
        /// <param name="formatValue">The string to format.</param>
        /// <param name="pars">The pars.</param>
        /// <returns>The formatted string using <see cref="CultureInfo.CurrentCulture"/>.</returns>
        public static string Format(FormatString formatValue, params object[] pars)
        {
            string originalFormatValue = LocalizeString(formatValue);
            try
            {
                return string.Format(CultureInfo.CurrentCulture, originalFormatValue, pars);
            }
            catch (System.FormatException)
            {
                // Same fallback as above: trace the bad mask and return it unformatted.
                TraceError(Format("Invalid format mask: {0} from formatValue {1}", originalFormatValue, formatValue));
                return originalFormatValue;
            }
        }

        /// <summary>
        /// Formats the string using <see cref="CultureInfo.CurrentCulture"/>.
        /// </summary>
        /// <param name="formatValue">The string to format.</param>
        /// <param name="par">The parameter to use.</param>
        /// <returns>
        /// The formatted string using <see cref="CultureInfo.CurrentCulture"/>.
        /// </returns>
        public static string Format(string formatValue, object par)
        {
            try
            {
                return string.Format(CultureInfo.CurrentCulture, LocalizeString(formatValue), par);
            }
            catch (System.FormatException)
            {
                // A bad mask, or a placeholder index beyond the arguments, is traced and the raw
                // mask returned.
                TraceError(Format("Invalid format mask: {0}", formatValue));
                return formatValue;
            }
        }

        /// <summary>
        /// Formats the string using <see cref="CultureInfo.CurrentCulture"/>.
        /// </summary>
        /// <param name="formatValue">The string to format.</param>
        /// <param name="par1">The par1.</param>
        /// <param name="par2">The par2.</param>
        /// <returns>The formatted string using <see cref="CultureInfo.CurrentCulture"/>.</returns>
        public static string Format(string formatValue, object par1, object par2)
        {
            try
            {
                return string.Format(CultureInfo.CurrentCulture, LocalizeString(formatValue), par1, par2);
            }
            catch (System.FormatException)
            {
                // Same fallback: trace the bad mask and return it raw.
                TraceError(Format("Invalid format mask: {0}", formatValue));
                return formatValue;
            }
        }

        /// <summary>
        /// Formats the string using <see cref="CultureInfo.CurrentCulture"/>.
        /// </summary>
        /// <param name="formatValue">The string to format.</param>
        /// <param name="pars">The pars.</param>
        /// <returns>The formatted string using <see cref="CultureInfo.CurrentCulture"/>.</returns>
        public static string Format(string formatValue, params object[] pars)
        {
            try
            {
                return string.Format(CultureInfo.CurrentCulture, LocalizeString(formatValue), pars);
            }
            catch (System.FormatException)
            {
                // Same fallback: trace the bad mask and return it raw.
                TraceError(Format("Invalid format mask: {0}", formatValue));
                return formatValue;
            }
        }
        #endregion

        /// <summary>
        /// Returns a verbose string of file size in Bytes Kilobytes or Megabytes
        /// </summary>
        /// <param name="bytes">File size to convert</param>
        public static string GetFileSize(long bytes)
        {
            // One decimal for both MB and KB, e.g. 1536 bytes gives 1.5 in the KB message.
            return BytesToString(bytes, 1, 1);
        }

        /// <summary>
        /// Copies the elements of the sequence into a new array.
        /// </summary>
        /// <typeparam name="T">Type of the elements.</typeparam>
        /// <param name="source">The sequence to copy.</param>
        /// <returns>An array with the elements of the sequence.</returns>
        public static T[] ToArray<T>(IEnumerable<T> source)
        {
            // A null source throws ArgumentNullException from the List constructor.
            return new List<T>(source).ToArray();
        }

        /// <summary>
        /// Converts the supplied <see cref="TimeSpan"/> to a localized string similar to DateDiff.ToString()
        /// </summary>
        public static string ToString(TimeSpan? timeSpan)
        {
            return !timeSpan.HasValue ? null : ToString(timeSpan.Value);
        }

        /// <summary>
        /// Converts the supplied <see cref="TimeSpan"/> to a localized string similar to DateDiff.ToString()
        /// </summary>
        public static string ToString(TimeSpan timeSpan)
        {
            // Above one hour: whole hours, truncated, and the minute component, e.g. 2 h 30 min 40
            // s gives 2 and 30.
            if (timeSpan.TotalHours > 1)
            {
                return Utils.Format(Messages.TimeLeft_HoursMin, (int)timeSpan.TotalHours, timeSpan.Minutes);
            }
            // From one minute up only the minute component is shown; seconds are dropped.
            if (timeSpan.TotalMinutes >= 1)
            {
                return Utils.Format(Messages.TimeLeft_Min, timeSpan.Minutes);
            }
            // Under a minute, and for negative spans, TotalSeconds is passed with its fraction,
            // e.g. 12.5.
            return Utils.Format(Messages.TimeLeft_Sec, timeSpan.TotalSeconds);
        }

        /// <summary>
        /// Transforms a value (speed or size) in Bytes into a more suited representation
        /// </summary>
        /// <param name="bytes">The value to convert</param>
        /// <param name="mbDecimals">Decimals displayed when values are expressed in MB</param>
        /// <param name="kbDecimals">Decimals displayed when values are expressed in KB</param>
        public static string BytesToString(long bytes, int mbDecimals, int kbDecimals)
        {
            // Each X in the resource text is replaced by the decimal mask. Thresholds are strict:
            // exactly 1048576 bytes shows as 1024 KB and exactly 1024 as bytes. Example: 1572864
            // bytes with one MB decimal gives 1.5.
            if (bytes > 1024 * 1024)
                return Utils.Format(Messages.FileSize_MB.Replace("X", GetDecimalMask(mbDecimals)), bytes / 1024d / 1024d);
            if (bytes > 1024)
                return Utils.Format(Messages.FileSize_KB.Replace("X", GetDecimalMask(kbDecimals)), bytes / 1024d);

            return Utils.Format(Messages.FileSize_Bytes, bytes);
        }

        /// <summary>Returns the number of decimals as a decimal mask string</summary>
        private static string GetDecimalMask(int decimals)
        {
            // Example: 2 gives ".00"; zero or negative gives an empty mask, so no decimals.
            if (decimals > 0)
                return "." + new string('0', decimals);

            return "";
        }

        /// <summary>
        /// Gets a value indicating if verbose logging is supported and meant to be run.
        /// </summary>
        /// <value>Returns true if verbose logging is running</value>
        public static bool VerboseLoggingEnabled
        {
            get
            {
                try
                {
                    // A null environment or any error while reading the setting means verbose
                    // tracing is off, so trace calls never throw from here.
                    return EnvironmentInfo?.VerboseLoggingEnabled ?? false;
                }
                catch
                {
                    return false;
                }
            }
        }

        #endregion

        #region Environment information
        static IEnvironmentInformation _environment;

        /// <summary>
        /// Get the current environment information.
        /// </summary>
        public static IEnvironmentInformation EnvironmentInfo
        {
            get
            {
                // Resolved lazily only once ClassFactory has an instance; until then null is
                // returned and the lookup is retried on the next read.
                if (_environment == null && ClassFactory.HasInstance)
                {
                    _environment = ClassFactory.Instance.CreatePolicy<IEnvironmentInformation>();
                }
                return _environment;
            }
            set
            {
                _environment = value;
                // Also registered in the factory so components resolving IEnvironmentInformation
                // there see the same object; without a factory only the field changes.
                if (ClassFactory.HasInstance)
                {
                    ClassFactory.Instance.Register<IEnvironmentInformation>(value);
                }
            }
        }
        #endregion

        #region URL encode / decode
        /// <summary>
        /// Converts a string with the common HTML entities into a decoded string.
        /// </summary>
        /// <returns>Returns null if <paramref name="text"/> is null.</returns>
        public static string HtmlDecode(string text)
        {
            if (text == null)
            {
                return null;
            }

            // Single pass, no recursion: "&amp;lt;" becomes "&lt;", not "<". Unknown names and
            // numeric references such as "&#233;" stay as they are, since # is not a word
            // character.
            return Regex.Replace(text, @"&(?<v>\w+);", m =>
            {
                switch (m.Groups["v"].Value)
                {
                    case "quot":
                        return "\"";
                    case "lt":
                        return "<";
                    case "gt":
                        return ">";
                    case "apos":
                        return "'";
                    case "amp":
                        return "&";
                    default:
                        return m.Value;
                }
            });
        }

        /// <summary>
        /// Creates the http response data.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <returns>HttpResponseData Object</returns>
        public static HttpHelpers.HttpResponseData GetResponseContent(WebResponse response)
        {
            if (response == null)
            {
                throw new ArgumentNullException("response");
            }
            HttpWebResponse httpWebResponse = response as HttpWebResponse;
            // Non-HTTP responses get status code 0 and a null description.
            int statusCode = (int?)httpWebResponse?.StatusCode ?? 0;
            using (StreamWrapper responseStream = new StreamWrapper(response.GetResponseStream()))
            using (StreamReader streamReader = responseStream.OpenReader())
            {
                // The whole body is read into memory as one string.
                return new HttpHelpers.HttpResponseData { Response = streamReader.ReadToEnd(), ContentType = response.ContentType, StatusCode = statusCode, StatusDescription = httpWebResponse?.StatusDescription };
            }
        }

        /// <summary>
        /// Encodes a string to be displayed in a browser
        /// </summary>
        /// <param name="text">Value - must either be HTML or text</param>
        public static string HtmlEncode(string text)
        {
            if (text == null)
            {
                return null;
            }
            // Capacity starts at the input length; entities only make the output longer.
            StringBuilder result = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '<':
                        result.Append("&lt;");
                        break;
                    case '>':
                        result.Append("&gt;");
                        break;
                    case '"':
                        result.Append("&quot;");
                        break;
                    case '&':
                        result.Append("&amp;");
                        break;
                    default:
                        // Characters above 159 become decimal references, e.g. é (233) becomes
                        // "&#233;"; the apostrophe and control characters are copied unchanged.
                        if (c > 159)
                        {
                            result.Append("&#");
                            result.Append(((int)c).ToString(CultureInfo.InvariantCulture));
                            result.Append(';');
                        }
                        else
                        {
                            result.Append(c);
                        }
                        break;
                }
            }
            return result.ToString();
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Creates the chained disposable.
        /// </summary>
        /// <typeparam name="T">Instance type with the disposable types that need to be disposed if creation fails.</typeparam>
        /// <typeparam name="TWrap">Instance type with the disposable types that need to be disposed if creation fails.</typeparam>
        /// <param name="wrapFunction">The function that creates the wrapping call.</param>
        /// <param name="originalConstructor">The original constructor.</param>
        /// <returns>The wrapper object.</returns>
        /// <remarks>
        /// Should be used when code needs to create a decorator, typically a trace decorator such as ServiceModelEx.CreateChannelWithTrace.
        /// </remarks>
        //// Controlled disposable code because sonar cannot see the disposable code in the function parameters
        //// Implemented from: https://msdn.microsoft.com/en-us/library/dn642460(v=vs.110).aspx
        public static TWrap CreateChainedDisposable<T, TWrap>(Func<T, TWrap> wrapFunction, Func<T> originalConstructor)
            where T : class, IDisposable
            where TWrap : IDisposable
        {
            if (wrapFunction == null)
            {
                throw new ArgumentNullException("wrapFunction");
            }
            if (originalConstructor == null)
            {
                throw new ArgumentNullException("originalConstructor");
            }
            T original = null;
            try
            {
                original = originalConstructor();
                TWrap result = wrapFunction(original);
                // Clearing original hands ownership to the wrapper, so finally disposes it only
                // when construction or wrapping threw.
                original = null;
                return result;
            }
            finally
            {
                using (original) { } // Fail safe and still dispose original even if dispose on TWrap fails.
            }
        }
        #endregion

        #region Easy to use wrappers
        /// <summary>
        /// A parse helper that returns a default value in case the value cannot be parsed or is null.
        /// </summary>
        /// <typeparam name="T">The type of the enum.</typeparam>
        /// <param name="value">The value to parse.</param>
        /// <param name="defaultValue">The default value if the value is null or unparsable.</param>
        /// <returns>A parsed enum or the default value.</returns>
        /// <remarks>
        /// Enum.TryParse often makes the code too verbose. This methods can be used wherever there is a known default that can always be used.
        /// </remarks>
        public static T ParseEnum<T>(string value, T defaultValue) where T : struct
        {
            T result;
            // Case-insensitive; Enum.TryParse also accepts numeric strings and comma-separated
            // names, so "5" succeeds even if no member has that value.
            return value != null && Enum.TryParse(value, true, out result)
                ? result
                : defaultValue;
        }

        /// <summary>
        /// Cache of utils used in the SelveNor ecosystem.
        /// </summary>
        public static CacheUtils Cache { get; } = new CacheUtils();

        #endregion

        #region Tasks
        /// <summary>
        /// Helper method which initializes a task with a function and waits for the result.
        /// </summary>
        /// <typeparam name="T">Type parameter for the task.</typeparam>
        /// <param name="taskInitializer">Function which is called with Task.Run and returns the result of the task.</param>
        /// <param name="valueWhenError">The value to return if there is an error.</param>
        /// <returns>Result of the function.</returns>
        public static T TaskResult<T>(Func<Task<T>> taskInitializer, T valueWhenError)
        {
            // Any failure, including a null initializer, is logged and replaced with
            // valueWhenError.
            return ExecuteAndLogError<T>(() => TaskResult<T>(taskInitializer), valueWhenError);
        }

        /// <summary>
        /// Helper method which initializes a task with a function and waits for the result.
        /// </summary>
        /// <typeparam name="T">Type parameter for the task.</typeparam>
        /// <param name="taskInitializer">Function which is called with Task.Run and returns the result of the task.</param>
        /// <returns>Result of the function.</returns>
        public static T TaskResult<T>(Func<Task<T>> taskInitializer)
        {
            // Task.Run starts the initializer on the thread pool, without the caller's
            // synchronization context, so its awaits need not resume on the thread blocked below.
            return TaskResult(Task.Run(taskInitializer));
        }

        /// <summary>
        /// Helper method which waits for the result of the task without using "async" language constraint. 
        ///             This way the context is not crossed in a traditional .NET 4.0 Windows Forms application.
        /// </summary>
        /// <typeparam name="T">Type parameter for the task.</typeparam>
        /// <param name="task">The task to await for without using "await" in the current context.</param>
        /// <returns>Result of the function.</returns>
        public static T TaskResult<T>(Task<T> task)
        {
            if (task == null)
            {
                throw new ArgumentNullException("task");
            }
            // Blocks the caller; GetResult rethrows the task's first exception unwrapped instead
            // of an AggregateException.
            return task.ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Helper method which initializes a task and waits without using "async" language constraint. 
        ///             This way the context is not crossed in a traditional .NET 4.0 Windows Forms application.
        /// </summary>
        /// <param name="taskInitializer">Function which is called with Task.Run and returns the result of the task.</param>
        public static void TaskWait(Func<Task> taskInitializer)
        {
            // Started on the thread pool for the same reason as in TaskResult.
            TaskWait(Task.Run(taskInitializer));
        }

        /// <summary>
        /// Helper method which waits without using "async" language constraint. 
        ///             This way the context is not crossed in a traditional .NET 4.0 Windows Forms application.
        /// </summary>
        /// <param name="task">The task to await for without using "await" in the current context.</param>
        public static void TaskWait(Task task)
        {
            if (task == null)
            {
                throw new ArgumentNullException("task");
            }
            // Blocks the caller and rethrows the first exception unwrapped.
            task.ConfigureAwait(false).GetAwaiter().GetResult();
        }
        #endregion
    }

#if SELVENOR_002_CACHEUTILS // repeats 001_SelveNor/src/CacheUtils.cs, which is built
    /// <summary>
    /// Cache of common classes that should be used in the SelveNor solution
    /// </summary>
    public class CacheUtils
    {
        /// <summary>
        /// Regular expression cache to compile them once.
        /// </summary>
        readonly Dictionary<string, Regex> cachedSigRegexes = new Dictionary<string, Regex>();

        /// <summary>
        /// Returns a compiled regex matching the value provided.
        /// </summary>
        /// <param name="value">The pattern value which needs compiles.</param>
        /// <returns>A <see cref="Regex" /> value.</returns>
        public Regex GetCompiledRegex(string value)
        {
            Regex regExp = null;
            // Blank patterns give null without caching. Keys are the exact pattern text, so
            // patterns differing only in case are cached separately although each matches
            // case-insensitively.
            if (!string.IsNullOrWhiteSpace(value) && !cachedSigRegexes.TryGetValue(value, out regExp))
            {
                // An invalid pattern is logged and its null result cached, so it is neither
                // rebuilt nor logged again.
                regExp = Utils.ExecuteAndLogError(() => new Regex(value, RegexOptions.IgnoreCase), null);
                cachedSigRegexes[value] = regExp;
            }
            return regExp;
        }
    }
#endif
}

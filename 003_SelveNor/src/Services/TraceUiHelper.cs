using System;
using System.Threading;
using SelveNor.Wcf;

namespace SelveNor.Services
{
    /// <summary>
    /// A user interface helper which writes the messages to trace
    /// </summary>
    internal class TraceUiHelper : IUiHelper
    {
        private readonly ITraceWriter _trace;

        /// <summary>
        /// Initializes a new instance of the <see cref="TraceUiHelper"/> class.
        /// </summary>
        /// <param name="traceWriter">The trace writer object</param>
        /// <param name="errorConverter">The error converter object</param>
        public TraceUiHelper(ITraceWriter traceWriter, IErrorConverter errorConverter)
        {
            this._trace = traceWriter;
        }

        /// <summary>
        /// Gets or sets the chained notification object
        /// </summary>
        public IUiHelper ChainedNotification
        {
            get; set;
        }

        /// <summary>
        /// Store the main UI thread id
        /// </summary>
        /// <param name="thread">the UI thread</param>
        public void SetMainUIThread(Thread thread)
        {
            this.ChainedNotification?.SetMainUIThread(thread);
        }

        /// <summary>
        /// Notify an error to the UI
        /// </summary>
        /// <param name="windowInfo">The dialog window handle to message in</param>
        /// <param name="message">the message to write</param>
        public void UiNotifyError(NativeWindowInfo windowInfo, string message)
        {
            this._trace.TraceError(message);

            this.ChainedNotification?.UiNotifyError(windowInfo, message);
        }

        public void UiShowWarning(NativeWindowInfo windowInfo, string message)
        {
            this._trace.TraceWarning(message);

            this.ChainedNotification?.UiShowWarning(windowInfo, message);
        }

        public void UiNotifyInformation(NativeWindowInfo windowInfo, string message)
        {
            this._trace.TraceInformation(message);

            this.ChainedNotification?.UiNotifyInformation(windowInfo, message);
        }

        /// <summary>
        /// Notify an exception to the UI
        /// </summary>
        /// <param name="windowInfo">The dialog window handle to message in</param>
        /// <param name="ex">the exception to notify</param>
        public void UiNotifyError(NativeWindowInfo windowInfo, Exception ex)
        {
            // Only the exception overload rejects null; string messages are passed on as given.
            if (ex == null)
            {
                throw new ArgumentNullException(nameof(ex));
            }

            this._trace.TraceError(ex.ToString());

            this.ChainedNotification?.UiNotifyError(windowInfo, ex);
        }
    }
}

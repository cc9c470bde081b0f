using System.Diagnostics;

namespace SelveNor.Services
{
    /// <summary>
    /// A trace writer which writes to System.Diagnostics.Trace to allow trace listeners to take control
    /// </summary>
    public class WindowsTraceWriter : ITraceWriter
    {
        /// <summary>
        /// Write an error
        /// </summary>
        /// <param name="errorMessage">the error message</param>
        public void TraceError(string errorMessage)
        {
            System.Diagnostics.Trace.TraceError(errorMessage);
        }

        /// <summary>
        /// Write an information
        /// </summary>
        /// <param name="informationMessage">the information message</param>
        public void TraceInformation(string informationMessage)
        {
            System.Diagnostics.Trace.TraceInformation(informationMessage);
        }

        /// <summary>
        /// Write a warning
        /// </summary>
        /// <param name="warningMessage">the warning message</param>
        public void TraceWarning(string warningMessage)
        {
            System.Diagnostics.Trace.TraceWarning(warningMessage);
        }

        /// <summary>
        /// Write a message
        /// </summary>
        /// <param name="message">the message</param>
        public void WriteLine(string message)
        {
            System.Diagnostics.Trace.WriteLine(message);
        }
    }
}

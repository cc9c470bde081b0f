namespace SelveNor
{
    /// <summary>
    /// Encapsulates methods that provides fundamental service to process infomation traces.
    /// </summary>
    /// <remarks>
    /// Implementation of this encapsulate only basic file traces services.
    /// </remarks>
    public interface ITraceWriter
    {
        /// <summary>
        /// Write message marked as error
        /// </summary>
        /// <param name="errorMessage">Error message to write.</param>        
        void TraceError(string errorMessage);

        /// <summary>
        /// Write message marked as warning
        /// </summary>
        /// <param name="warningMessage">Warning message to write.</param>        
        void TraceWarning(string warningMessage);

        /// <summary>
        /// Write message marked as information.
        /// </summary>
        /// <param name="informationMessage">Information message to write.</param>
        void TraceInformation(string informationMessage);

        /// <summary>
        /// Write raw information
        /// </summary>
        /// <param name="message">Raw information to write.</param>
        void WriteLine(string message);
    }
}

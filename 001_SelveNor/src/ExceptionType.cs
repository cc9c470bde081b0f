namespace SelveNor
{
    /// <summary>
    /// Describes kinds of created exceptions
    /// </summary>
    public enum ExceptionType
    {
        /// <summary>
        /// Default value 0.
        /// </summary>
        TransparentException = 0,

        /// <summary>
        /// Kind of exception for errors reported by the server.
        /// </summary>
        ServerException = 1,
        // Names the other parts use for these values
        GeneralError = TransparentException,
        ServerReportedException = ServerException,
    }
}

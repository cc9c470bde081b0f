namespace SelveNor.Fta
{
    /// <summary>
    /// Describes which http response statuses are accepted without error
    /// </summary>
    public enum ExpectHttpStatus
    {
        /// <summary>
        /// Only successful statuses are accepted
        /// </summary>
        ExpectHttpOk = 0,

        /// <summary>
        /// Not found status is accepted as well
        /// </summary>
        AllowHttp404 = 404,

        /// <summary>
        /// Any status is accepted
        /// </summary>
        NoVerification = 999,
        // Names the other parts use for these values
        NotFoundAllowed = AllowHttp404,
    }
}

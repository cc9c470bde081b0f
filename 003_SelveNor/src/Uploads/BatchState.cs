namespace SelveNor.Uploads
{
    /// <summary>
    /// Lifecycle states of an upload batch.
    /// </summary>
    public enum BatchState
    {
        Unknown,
        Queued,
        InProgress,
        Ready,
        Sending,
        Sent,
        NotRequired,
        Error
    }
}

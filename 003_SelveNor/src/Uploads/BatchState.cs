/*
 * Lists the states of a batch. Each alias shares the value of an earlier member and compares equal
 * to it. A switch may use only one name per value, and ToString may return any name that shares
 * the value.
 */
namespace SelveNor.Uploads
{
    public enum BatchState
    {
        Unknown,
        Queued,
        InProgress,
        Ready,
        Sending,
        Sent,
        NotRequired,
        Error,
        // Names the other parts use for these values (010 SessionElement, 007 rows)
        WaitingInQueue = Queued,
        Busy = InProgress,
        ReadyToStart = Ready,
        ReadyForUpload = Ready,
        Done = Ready,
        SendingMessage = Sending,
        MessageSent = Sent,
        FinishedSuccessfully = NotRequired,
        FinishedInError = Error,
    }
}

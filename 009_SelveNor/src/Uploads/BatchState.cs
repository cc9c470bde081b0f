namespace SelveNor.Uploads
{
    /// <summary>
    /// Lifecycle of an upload batch. Unknown is the default value, 0.
    /// </summary>
    public enum BatchState
    {
        Unknown,
        /// <summary>
        ///   Packet is queued but not yet sent for synchronization.
        /// </summary>
        Queued,
        /// <summary>
        ///   Packet is being synchronized.
        /// </summary>
        InProgress,
        /// <summary>
        ///   Packet is synchronized and waits for user-level processing (i.e. SecureSend).
        /// </summary>
        Ready,
        /// <summary>
        ///   Packet is being sent by user command.
        /// </summary>
        Sending,
        /// <summary>
        ///   Packet has been successfully sent on the server.
        /// </summary>
        Sent,
        /// <summary>
        ///   Packet is sent, and there's no need for any additional processing.
        /// </summary>
        NotRequired,
        /// <summary>
        ///   An error happened during processing of this packet.
        /// </summary>
        Error
    }
}

namespace SelveNor.Fta
{
    /// <summary>
    /// Record of a current active upload session (for docs/backwards compat purposes)
    /// </summary>
    public class UploadSessionInProgressInfoElement
    {
        /// <summary>
        /// Keyed by session Id. Adding a session with an Id already present replaces the earlier
        /// one.
        /// </summary>
        private Dictionary<Guid, UploadAttachmentSession> sessions = 
            new Dictionary<Guid, UploadAttachmentSession>();

        /// <summary>
        /// Sources file attributes (file path, last modification time and file size);
        /// the sessions remembered up to this moment only match the given attributes.
        /// </summary>
        public UploadAttachmentSourceInfo SourceInfo
        {
            get;
            set;
        }

        /// <summary>
        /// Adds a session into the collection of known sessions (used for
        /// serialization retention purposes).
        /// </summary>
        /// <param name="session"></param>
        public void AddSession(UploadAttachmentSession session)
        {
            // Null sessions and sessions with an empty Guid are skipped without error, so they
            // never reach serialization.
            if (session != null && session.Id != Guid.Empty)
            {
                sessions[session.Id] = session;
            }
        }

        /// <summary>
        /// Removes sessions from the storage.
        /// </summary>
        /// <param name="removeAction">Delegate that will be called for session probing</param>
        /// <returns>Number of sessions deleted</returns>
        public int RemoveSessions(Predicate<UploadAttachmentSession> removeAction)
        {
            if (removeAction == null)
            {
                throw new ArgumentNullException("removeAction");
            }
            // A copy is iterated because removing from a Dictionary while enumerating it would
            // throw.
            var listSessions = new List<KeyValuePair< Guid, UploadAttachmentSession>>(sessions);
            int removedCount = 0;
            foreach (var key in listSessions)
            {
                if (removeAction(key.Value))
                {
                    sessions.Remove(key.Key);
                    ++removedCount;
                }
            }
            return removedCount;
        }

        /// <summary>
        /// Checks if there are any sessions
        /// </summary>
        public bool HasSessions
        {
            get
            {
                return sessions.Count > 0;
            }
        }

        /// <summary>
        /// All deserialized sessions.
        /// </summary>
        public IEnumerable< UploadAttachmentSession> AllSessions
        {
            get
            {
                // Returns a live view of the stored sessions. Adding or removing while enumerating
                // it throws.
                return sessions.Values;
            }
        }

        /// <summary>
        /// Gets and sets the sessions. Should not be used.
        /// </summary>
        public UploadAttachmentSession[] Sessions
        {
            get
            {
                // Returns a copy. Changing the array does not affect the stored sessions.
                return new List<UploadAttachmentSession>(sessions.Values).ToArray();
            }
            set
            {
                // Assigning replaces the stored sessions rather than merging with them. Null
                // leaves the collection empty.
                sessions.Clear();
                if (value != null)
                {
                    foreach (var upl in value)
                    {
                        AddSession(upl);
                    }
                }
            }
        }
    }
}

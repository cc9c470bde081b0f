namespace SelveNor.Services.CredentialStore
{
    /// <summary>
    ///   Persistence type of credentials.
    /// </summary>
    public enum PersistenceType
    {
        /// <summary>
        ///   No backend.
        /// </summary>
        None,
        /// <summary>
        ///   Drops the credential once the application closes.
        /// </summary>
        Session,
        /// <summary>
        ///   Persists the data between computer restarts
        /// </summary>
        LocalComputer,
        /// <summary>
        ///   Persists the data between computer restarts and users within domain.
        /// </summary>
        Enterprise
    }
}

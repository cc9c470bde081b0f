namespace SelveNor.Services.CredentialStore
{
    /// <summary>
    /// Persistance type of stored credentials.
    /// </summary>
    public enum PersistanceType
    {
        /// <summary>
        /// No persistance
        /// </summary>
        None = 0,
        /// <summary>
        /// Session persistance, lasts only for the current runtime
        /// </summary>
        Session = 1,
        /// <summary>
        /// Persistance for the local computer user
        /// </summary>
        LocalComputer = 2,
        /// <summary>
        /// Enterprise persistance
        /// </summary>
        Enterprise = 3
    }
}

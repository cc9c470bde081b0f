namespace SelveNor.Services.CredentialStore
{
    /// <summary>
    /// These credential type values are used to define specific returning type of credential input.
    /// </summary>
    public enum CredentialType
    {
        None,

        Generic,

        DomainPassword,

        DomainCertificate,

        DomainVisiblePassword
    }

    /// <summary>
    /// How long a stored credential persists.
    /// </summary>
    public enum PersistenceType
    {
        None,

        Session,

        LocalComputer,

        Enterprise
    }
}

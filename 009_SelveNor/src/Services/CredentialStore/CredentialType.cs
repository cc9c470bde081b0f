namespace SelveNor.Services.CredentialStore
{
    /// <summary>
    ///   Type of credential data.
    /// </summary>
    public enum CredentialType
    {
        /// <summary>
        ///   No data.
        /// </summary>
        None,
        /// <summary>
        ///   Arbitrary username / secondary token pair.
        /// </summary>
        Generic,
        /// <summary>
        ///   Domain-issued password
        /// </summary>
        DomainPassword,
        /// <summary>
        ///   Cryptographic domain certificate.
        /// </summary>
        DomainCertificate,
        /// <summary>
        ///   domain-issued password visible in the UI
        /// </summary>
        DomainVisiblePassword
    }
}

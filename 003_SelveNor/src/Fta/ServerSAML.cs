namespace SelveNor.Fta
{
    /// <summary>
    /// How far the server supports SAML.
    /// </summary>
    public enum ServerSAML
    {
        Unsupported,

        Supported,

        Required,

        // the names the login controller (010) uses for the same values: 0 NO, 1 AUTO, 2 FORCE
        DISABLED = Unsupported,

        ENABLED = Supported,

        FORCE = Required
    }
}

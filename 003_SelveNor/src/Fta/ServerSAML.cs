namespace SelveNor.Fta
{
    /// <summary>
    /// How far the server supports SAML.
    /// </summary>
    public enum ServerSAML
    {
        Unsupported,

        Supported,

        Required
    }
}

/*
 * Three levels of server SAML support: unsupported, supported or required.
 */
namespace SelveNor.Fta
{
    public enum ServerSAML
    {
        Unsupported,
        Supported,
        Required
    }
}

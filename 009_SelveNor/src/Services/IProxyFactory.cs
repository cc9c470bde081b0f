/*
 * Picks a proxy value, given the path of a proxy configuration file.
 */
namespace SelveNor.Services
{
    public interface IProxyFactory
    {
        ProxyValue PickProxy(string proxyConfigFilePath);
    }
}
